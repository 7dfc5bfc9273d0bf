/*
 * Lists the concrete sample, measurement and method types in fixed arrays. Each call builds a new
 * array, so callers can change the result without affecting later calls. A new type shows up only
 * once it is added to the matching list.
 */
using System;

namespace WELRORA.HeadlessIMU
{

	/// <summary>
	/// Impact factories
	/// </summary>
	public static class Factories
	{
		public static Type[] GetAllSampleTypes()
		{
			return new Type[] { 
				typeof(SampleImpact),
				typeof(SampleImpactFatigue)
				};
		}
		public static Type[] GetAllMeasurementTypes()
		{
			return new Type[] { 
				typeof(MeasurementVelocity),
				typeof(MeasurementImpact),
				typeof(MeasurementImpactFatigue),
				typeof(MeasurementEnergyCalibration)};
		}
		public static Type[] GetAllMethodTypes()
		{
			return new Type[] {
				typeof(MethodVelocity),
				typeof(MethodImpact), 
				typeof(MethodImpactFatigue), 
				typeof(MethodEnergyCalibration), 
				typeof(MethodCalibrateImpactForceSensor) };
		}
	}
}
