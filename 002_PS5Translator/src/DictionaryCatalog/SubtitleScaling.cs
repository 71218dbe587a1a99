/*
 * Turns a percent-per-step and a step count into a linear shrink factor, clamping both the percent
 * and the result; zero or negative steps mean no shrink.
 */
using System;

namespace DictionaryCatalog;

public static class SubtitleScaling
{
	public static int ClampFontStepPercent(int percent)
	{
		return Math.Clamp(percent, 0, 30);
	}

	public static int ClampLineStepPercent(int percent)
	{
		return Math.Clamp(percent, 0, 45);
	}

	public static double GetFontScaleFactor(int percent, int steps)
	{
		if (steps <= 0)
		{
			return 1.0;
		}
		double num = (double)ClampFontStepPercent(percent) / 100.0;
		// Percent 10 and steps 3 give 1 - 0.1*3 = 0.7; steps 8 would give 0.2, which is raised to
		// the 0.4 floor.
		return Math.Clamp(1.0 - num * (double)steps, 0.4, 1.0);
	}

	public static double GetLineScaleFactor(int percent, int steps)
	{
		if (steps <= 0)
		{
			return 1.0;
		}
		double num = (double)ClampLineStepPercent(percent) / 100.0;
		return Math.Clamp(1.0 - num * (double)steps, 0.15, 1.0);
	}
}
