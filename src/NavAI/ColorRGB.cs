using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// An RGBA colour with components in 0..1, passed to and from the engine's Color.
	/// </summary>
	[System.Serializable]
	public struct ColorRGB
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public ColorRGB(float r, float g, float b, float a = 1f)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static ColorRGB black { get { return new ColorRGB(0f, 0f, 0f); } }
		public static ColorRGB blue { get { return new ColorRGB(0f, 0f, 1f); } }
		public static ColorRGB darkGreen { get { return new ColorRGB(0f, 0.5f, 0f); } }
		public static ColorRGB orange { get { return new ColorRGB(1f, 0.5f, 0f); } }
		public static ColorRGB purple { get { return new ColorRGB(0.5f, 0f, 0.5f); } }

		/// <summary>
		/// A heat colour for a value in 0..1: red at 0, through yellow and green, to blue at 1.
		/// Values outside are clamped.
		/// </summary>
		public static ColorRGB ValueColor(float value)
		{
			// The hue runs over the first two thirds of the colour wheel.
			float hue = Math.Clamp01(value) * 4f;
			int sector = (int)hue;
			float f = hue - sector;
			switch (sector)
			{
				case 0: return new ColorRGB(1f, f, 0f);
				case 1: return new ColorRGB(1f - f, 1f, 0f);
				case 2: return new ColorRGB(0f, 1f, f);
				case 3: return new ColorRGB(0f, 1f - f, 1f);
				default: return new ColorRGB(0f, 0f, 1f);
			}
		}

		public static implicit operator Color(ColorRGB color)
		{
			return new Color(color.r, color.g, color.b, color.a);
		}

		public static implicit operator ColorRGB(Color color)
		{
			return new ColorRGB(color.r, color.g, color.b, color.a);
		}
	}
}
