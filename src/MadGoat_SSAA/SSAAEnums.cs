/*
 * Declares supersampling settings: the upscale filter, the scaling mode, and preset sampling
 * levels numbered zero to three.
 */
namespace MadGoat_SSAA
{
	public enum Filter
	{
		NEAREST_NEIGHBOR = 0,
		BILINEAR = 1,
		BICUBIC = 2
	}

	public enum Mode
	{
		SSAA = 0,
		ResolutionScale = 1,
		Custom = 2
	}

	public enum SSAAMode
	{
		SSAA_OFF = 0,
		SSAA_HALF = 1,
		SSAA_X2 = 2,
		SSAA_X4 = 3
	}
}
