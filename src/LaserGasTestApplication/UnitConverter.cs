/*
 * Converts leak values between concentration units (ppb, ppm) and mass-rate units (grams per year,
 * month, week or day). Every conversion goes through ppb, and the gram units scale by the shared
 * LeakageCoeff.
 */
using System;
using System.Linq;

namespace LaserGasTestApplication
{
	class UnitConverter
	{
		public static float LeakageCoeff { get; set; }

		public static float ToPpb(float val, string units)
		{
			switch (units)
			{
				case "ppb":
					return val;
				case "ppm":
					return val * 1000;
				case "g/year":
					return val / UnitConverter.LeakageCoeff;
				case "g/mon":
					return val / UnitConverter.LeakageCoeff * 12;
				case "g/week":
					return val / UnitConverter.LeakageCoeff * 365 / 7;
				case "g/day":
					return val / UnitConverter.LeakageCoeff * 365;
			}
			return float.NaN;
		}
		/// <summary>
		/// Example: with LeakageCoeff 0.5, 120 ppb converts to 60 g/year and 5 g/mon; an unknown
		/// unit name gives NaN.
		/// </summary>
		public static float Convert(float val, string from, string to)
		{
			val = ToPpb(val, from);
			if (val == double.NaN)
				return val;
			switch (to)
			{
				case "ppb":
					return val;
				case "ppm":
					return val / 1000;
				case "g/year":
					return val * UnitConverter.LeakageCoeff;
				case "g/mon":
					return val * UnitConverter.LeakageCoeff / 12;
				case "g/week":
					return val * UnitConverter.LeakageCoeff / 365 * 7;
				case "g/day":
					return val * UnitConverter.LeakageCoeff / 365;
			}
			return float.NaN;
		}
	}
}
