/*
 * Plain settings bag describing one Android virtual device: name, base platform, skin, memory and
 * storage sizes, CPU, cameras and hardware toggles, plus the ABIs and tags of its system image.
 */
using System.Collections.Generic;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	public sealed class AvdInfo
	{
		public AvdInfo ()
		{
		}

		/// <summary>
		/// Every value-type setting is nullable, so each one can hold no value at all, which is
		/// distinct from false or zero; the string settings can likewise stay null.
		/// </summary>
		public uint?		SdCardSize					{ get; set; }
		public uint?		DataPartitionSize			{ get; set; }
		public uint?		RamSize						{ get; set; }
		public string		Name						{ get; set; }
		public string		BasePlatform				{ get; set; }
		public string		SkinName					{ get; set; }
		public bool?		SkinDynamic					{ get; set; }
		public uint?		LcdDensity					{ get; set; }
		public bool?		Accelerometer				{ get; set; }
		public bool?		AudioOutput					{ get; set; }
		public bool?		AudioInput					{ get; set; }
		public AVDCameraType?	CameraBack					{ get; set; }
		public AVDCameraType? 	CameraFront					{ get; set; }
		public bool?		Battery						{ get; set; }
		public bool?		TouchScreen					{ get; set; }
		public bool?		Gps							{ get; set; }
		public uint?		HeapSize					{ get; set; }
		public bool?		GsmModem					{ get; set; }
		public bool?		KeyboardLid					{ get; set; }
		public bool?		Keyboard					{ get; set; }
		public bool?		GPUEnabled					{ get; set; }
		public bool?		OrientationSensor			{ get; set; }
		public bool?		ProximitySensor				{ get; set; }
		public bool?		TrackBall					{ get; set; }
		public string		CPUModel					{ get; set; }
		public uint?		CPUCores					{ get; set; }
		public bool?		DPad						{ get; set; }
		public bool?		MainKeys					{ get; set; }

		/// <summary>
		/// Lists of ABIs and tags for the device's system image; both stay null until they are
		/// assigned.
		/// </summary>
		public IList<AndroidSystemImageAbi>			ABIs							{ get; set; }
		public IList<string>						Tags							{ get; set; }
	}
}
