using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	/// <summary>
	/// Represents SR-algorithm's parameters.
	/// </summary>
	public sealed class PlateVariant
	{
		/// <summary>
		/// Zero-length and never modified, so one shared instance can stand for "no variants".
		/// </summary>
		public static readonly PlateVariant[] NoVariants = new PlateVariant[0];


		/// <summary>
		/// Values are stored as given. The parameter frameWith becomes FrameWidth.
		/// </summary>
		public PlateVariant(SRVariant variant, int frameWith, int frameHeight)
		{
			Variant = variant;
			FrameWidth = frameWith;
			FrameHeight = frameHeight;
		}


		/// <summary>
		/// Gets the SR-algorithm's variant.
		/// </summary>
		public SRVariant Variant { get; private set; }

		/// <summary>
		/// Gets the target frame-width in pixels SR-algorithm reconstructs.
		/// </summary>
		public int FrameWidth { get; private set; }

		/// <summary>
		/// Gets the target frame-height in pixels SR-algorithm reconstructs.
		/// </summary>
		public int FrameHeight { get; private set; }
	}
	
}
