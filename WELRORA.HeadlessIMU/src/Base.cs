/*
 * Defines serializable sample records that each carry a time and a position, with subtypes adding
 * a force, an angle, or sine and cosine values. Static helpers map a time or a position to a list
 * index, assuming the samples are evenly spaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace WELRORA.HeadlessIMU
{
	[Serializable]
	public class BaseImuResults
	{
		public double	Time { get; set; }
		public double	Position { get; set; }

    /// <summary>
    /// Divides the span between the first and last positions by Count - 1 to get a step, then
    /// rounds position / step. The first position is not subtracted. For example, 5 samples from 0
    /// to 0.4 give a step of 0.1, and position 0.23 gives Math.Round(2.3) = 2. Lists with two or
    /// fewer entries, or a zero span, give 0.
    /// </summary>
    public static int PositionToIndex<T>(List<T> baseImuResults, double position) where T : BaseImuResults
		{
			if (baseImuResults.Count > 2)
			{
				var maxPos = baseImuResults[baseImuResults.Count - 1].Position;
				var minPos = baseImuResults[0].Position;
				var positionIncrement = (maxPos - minPos) / (baseImuResults.Count - 1);

				if (positionIncrement != 0)
				{
					var index = (int)Math.Round(position / positionIncrement);
					Debug.Assert(index < baseImuResults.Count);
					return index;
				}
			}
			return 0;
		}
    /// <summary>
    /// Uses the same even-step scheme as PositionToIndex, applied to Time instead of Position.
    /// </summary>
    public static int TimeToIndex<T>(List<T> baseImuResults, double time) where T : BaseImuResults
    {
      if (baseImuResults.Count > 2)
      {
        var maxTime = baseImuResults[baseImuResults.Count - 1].Time;
        var minTime = baseImuResults[0].Time;
        var timeIncrement = (maxTime - minTime) / (baseImuResults.Count - 1);

        if (timeIncrement != 0)
        {
          var index = (int)Math.Round(time / timeIncrement);
          Debug.Assert(index < baseImuResults.Count);
          return index;
        }
      }
      return 0;
    }
	}

	[Serializable]
  public class ImuForceResults : BaseImuResults
	{
		public double	Force { get; set; }
	}

	[Serializable]
	public class ImuPositionDetailsAngle : BaseImuResults
	{
		public double Angle { get; set; }
	}

	[Serializable]
	public class ImuPositionDetails : ImuPositionDetailsAngle
	{
		public short	Sin { get; set; }
		public short	Cos { get; set; }
	}
}
