/*
 * Gathers the settings for one Android virtual device: its name, base platform and skin, its
 * memory and storage sizes, its CPU, its hardware features and cameras, and the ABIs and tags of
 * its system image.
 */
using System.Collections.Generic;

using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// Every value type here is nullable, so each setting can be left unset apart from the strings
	/// and lists, which default to null; the unsigned types rule out negative sizes and counts.
	/// </summary>
	public sealed class AvdInfo
	{
		public uint? SdCardSize { get; set; }
		public uint? DataPartitionSize { get; set; }
		public uint? RamSize { get; set; }
		public string Name { get; set; }
		public string BasePlatform { get; set; }
		public string SkinName { get; set; }
		public bool? SkinDynamic { get; set; }
		public uint? LcdDensity { get; set; }
		public bool? Accelerometer { get; set; }
		public bool? AudioOutput { get; set; }
		public bool? AudioInput { get; set; }
		public AVDCameraType? CameraBack { get; set; }
		public AVDCameraType? CameraFront { get; set; }
		public bool? Battery { get; set; }
		public bool? TouchScreen { get; set; }
		public bool? Gps { get; set; }
		public uint? HeapSize { get; set; }
		public bool? GsmModem { get; set; }
		public bool? KeyboardLid { get; set; }
		public bool? Keyboard { get; set; }
		public bool? GPUEnabled { get; set; }
		public bool? OrientationSensor { get; set; }
		public bool? ProximitySensor { get; set; }
		public bool? TrackBall { get; set; }
		public string CPUModel { get; set; }
		public uint? CPUCores { get; set; }
		public bool? DPad { get; set; }
		public bool? MainKeys { get; set; }
		/// <summary>
		/// These hold the same kinds of values as the lists in AndroidSystemImageOptions.
		/// </summary>
		public IList<AndroidSystemImageAbi> ABIs { get; set; }
		public IList<string> Tags { get; set; }
	}
}
