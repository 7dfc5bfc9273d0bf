using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using WELRORA.Lib;
using WELRORA.UtilsManaged;

namespace WELRORA.HeadlessIMU
{
	/// <summary>
	/// The search for the unit's PID gains of the pendulum's position and the spring's force that
	/// the manual control runs in the background: starting from the gains it is given, it doubles
	/// D, then P, then I until the response overshoots or oscillates, steps back until it no
	/// longer does and takes half of that. The responses are logged to the temp folder.
	/// </summary>
	public class ImuPidTuning
	{
		HeadlessIMU imu;
		MachineParameters machineParameters;

		/// <summary>
		/// Set to stop a search at its next step; the search then ends cancelled.
		/// </summary>
		public bool abortRequested = false;

		public ImuPidTuning(HeadlessIMU imu, MachineParameters machineParameters)
		{
			this.imu = imu;
			this.machineParameters = machineParameters;
		}

		void TestPidValuesPositioningForOscillation(
			PidParameters pidParametersConsideredSafe,
			PidParameters pidParametersToTest, double startValue,
			out bool overshoot, out bool oscillating, out bool reject)
		{
			Trace.WriteLine(
				string.Format("TestPidValuesPositioningForOscillation({0}, {1}º)", pidParametersToTest.ToString(), startValue));

			overshoot = false;
			oscillating = false;
			reject = false;

			IMUInfo imuInfo = imu.IMUInfo;
			if (null == imuInfo)
			{
				return;
			}
			// This converts a per-count value in radians to degrees. For example, π/1800 rad per
			// count gives 0.1º per count.
			double anglePerCount = imuInfo.calibrationfactorAngle * 360.0 / (2 * Math.PI);

			string resultsDir = System.IO.Path.Combine(machineParameters.tmpDir, "welrora_pid_testresults");

			imu.SetPendlePIDGains(pidParametersToTest);

			double[] setPoints = { 45, 90, 45, 0, -1, 0 };

			// set targetvalue to current value
			double lastTargetValue = startValue;

			foreach (double targetValue in setPoints)
			{
				Trace.WriteLine("");
				bool timeout;
				List<PIDMeasurementData> data = imu.MeasurePositionResponse(targetValue, out timeout);
				PIDMeasurementDataPendlePosition.SaveAsCsv(resultsDir, imu.SerialNumber, data, anglePerCount, pidParametersToTest, targetValue, lastTargetValue);

				bool overshootAtStart, overshootAtEnd;
				// Positioning allows 4 overshoots and counts 3 reverses as oscillation. The spring
				// force check uses 10 and 10.
				PIDMeasurementDataPendlePosition.AnalyseForOscillation(data, lastTargetValue, targetValue,
					4			// numbers of overshoots allowed before rejecting
					, 3			// minimum number of reverses to be judged as oscilating
					, anglePerCount,
					out overshootAtStart, out overshootAtEnd, out oscillating, out reject);
				// The first two analysis outputs are merged into a single overshoot flag.
				// "oscillating" and "reject" are taken as they are from the last analysed step.
				overshoot = (overshootAtStart || overshootAtEnd);

				// On rejection the unit is powered down and the safe gains are restored before the
				// search continues, so the next test does not start with gains that are known to
				// be bad.
				if (reject)
				{
					imu.PowerDown();
					// The safe gains are a separate copy of the suggested values, so the doubling
					// below leaves them untouched.
					imu.SetPendlePIDGains(pidParametersConsideredSafe);
					imu.ApplyStandbyImpact(0, false);
					break;
				}
				else
				{
					// for next run
					lastTargetValue = targetValue;

					// get measured value at end of test, measured value is not same as targetvalue
					// next to, there is efect from  tolerance interval, that has to be considered
					double newLastValue, newLastPositionMeters; ;
					imu.GetCurrentSample(out newLastValue, out newLastPositionMeters);
					// The next step's start is the measured end position rather than the previous
					// setpoint, because the controller settles anywhere inside its tolerance band.
					if (lastTargetValue != newLastValue)
					{
						Trace.WriteLine(string.Format("last targetValue was {0}[º], currentValue = {1:F1}[º]", lastTargetValue, newLastValue));
						lastTargetValue = newLastValue;
					}
				}
			}
		}

		public void DeterminePidValuesPositioning(object sender, DoWorkEventArgs e)
		{
			try
			{
				if (null != imu)
				{
					imu.Initialize();

					DateTime startDateTime = DateTime.Now;
					PidParameters suggestedPidValues = e.Argument as PidParameters;

					PidParameters pidParametersConsideredSafe =
						new PidParameters
						{
							pGain = suggestedPidValues.pGain,
							iGain = suggestedPidValues.iGain,
							dGain = suggestedPidValues.dGain
						};

					PidParameters pidParametersToTest =
						new PidParameters
						{
						   pGain = suggestedPidValues.pGain,
						   iGain = suggestedPidValues.iGain,
						   dGain = suggestedPidValues.dGain
						};


					Trace.WriteLine("= Test initial PID values ===============================");
					bool overshoot, oscillating, rejected;
					TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
						out overshoot, out oscillating, out rejected);

					Trace.WriteLine("");
					if (rejected)
					{
						machineParameters.AddError(new ErrorMsgExtended() { ErrorString = "Already rejected, get better start values" });
						e.Cancel = true;
						return;
					}

					Trace.WriteLine("= Find 'D' ===============================");
					Trace.WriteLine("Find 'D', pass 1");
					// Pass 1 doubles D from the start value until a test rejects. It exits only on
					// a rejection or an abort, so a start gain of zero never grows and this loop
					// would not end by itself.
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.dGain *= 2.0;

						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'D', pass 2");
					// (g - g/2)/10 equals g/20, so pass 2 steps back from the first rejected gain
					// in twentieths of it. For example, a rejected D of 8 gives steps of 0.4 until
					// the test no longer rejects.
					double deltaD = (pidParametersToTest.dGain - pidParametersToTest.dGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.dGain -= deltaD;
						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					// The final gain is half of the highest gain that did not reject, which leaves
					// a factor-of-two margin below the oscillation limit.
					pidParametersToTest.dGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'D' = {0}", pidParametersToTest.dGain));

					Trace.WriteLine("= Find 'P' ===============================");
					Trace.WriteLine("Find 'P', pass 1");
					// "rejected" is false after the D search, so this loop starts doubling P
					// straight away.
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.pGain *= 2.0;

						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'P', pass 2");
					double deltaP = (pidParametersToTest.pGain - pidParametersToTest.pGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.pGain -= deltaP;
						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					pidParametersToTest.pGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'P' = {0}", pidParametersToTest.pGain));

					Trace.WriteLine("= Find 'I' ===============================");
					Trace.WriteLine("Find 'I', pass 1");
					TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
						out overshoot, out oscillating, out rejected);
					Trace.WriteLine("");
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.iGain *= 2.0;

						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'I', pass 2");
					double deltaI = (pidParametersToTest.iGain - pidParametersToTest.iGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.iGain -= deltaI;
						TestPidValuesPositioningForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					pidParametersToTest.iGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'I' = {0}", pidParametersToTest.iGain));

					Trace.WriteLine(string.Format("Optimal PID values = {0}", pidParametersToTest.ToString()));
					Trace.WriteLine(string.Format("  Time to measure = {0}", DateTime.Now - startDateTime));

					e.Result = pidParametersToTest;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}

		void TestPidValuesSpringForceForOscillation(
			PidParameters pidParametersConsideredSafe,
			PidParameters pidParametersToTest, double startForce,
			out bool overshoot, out bool oscillating, out bool reject)
		{
			Trace.WriteLine(
				string.Format("TestPidValuesSpringForceForOscillation({0}, {1}[N])", pidParametersToTest.ToString(), startForce));

			overshoot = false;
			oscillating = false;
			reject = false;

			IMUInfo imuInfo = imu.IMUInfo;
			if (null == imuInfo)
			{
				return;
			}

			double calibrationFactor = imuInfo.calibrationFactorSpringForce;

			string resultsDir = System.IO.Path.Combine(machineParameters.tmpDir, "welrora_pid_testresults");

			imu.SetSpringPIDGains(pidParametersToTest);

			double[] setForces = { 30, 50 };

			// set targetvalue to current value
			double lastTargetValue = startForce;

			foreach (double targetValue in setForces)
			{
				Trace.WriteLine("");
				bool timeout;
				List<PIDMeasurementData> data = imu.MeasureSpringForceResponse(targetValue, out timeout);
				PIDMeasurementDataSpringForce.SaveAsCsv(resultsDir, imu.SerialNumber, data, calibrationFactor, pidParametersToTest, targetValue, lastTargetValue);

				bool overshootAtStart, overshootAtEnd;
				PIDMeasurementDataSpringForce.AnalyseForOscillation(data, lastTargetValue, targetValue,
					 10	// numbers of overshoots allowed before rejecting i.e. not moving, require 10
					 , 10	// minimum number of reverses to be judged as oscilating require 10
					, calibrationFactor,
					out overshootAtStart, out overshootAtEnd, out oscillating, out reject);
				overshoot = (overshootAtStart || overshootAtEnd);

				if (reject)
				{
					imu.PowerDown();
					imu.SetSpringPIDGains(pidParametersConsideredSafe);
					break;
				}
				else
				{
					// for next run
					lastTargetValue = targetValue;

					// get measured value at end of test, measured value is not same as targetvalue
					// next to, there is efect from  tolerance interval, that has to be considered
					double newLastForce = imu.ReadCurrentSpringForce(); ;
					if (lastTargetValue != newLastForce)
					{
						Trace.WriteLine(string.Format("last targetValue was {0}[N], currentValue = {1:F1}[N]", lastTargetValue, newLastForce));
						lastTargetValue = newLastForce;
					}
				}
			}
		}

		public void DeterminePidValuesSpringForce(object sender, DoWorkEventArgs e)
		{
			try
			{
				if (null != imu)
				{
					imu.Initialize();

					DateTime startDateTime = DateTime.Now;
					PidParameters suggestedPidValues = e.Argument as PidParameters;

					PidParameters pidParametersConsideredSafe =
						new PidParameters
						{
							pGain = suggestedPidValues.pGain,
							iGain = suggestedPidValues.iGain,
							dGain = suggestedPidValues.dGain
						};

					PidParameters pidParametersToTest =
						new PidParameters
						{
							pGain = suggestedPidValues.pGain,
							iGain = suggestedPidValues.iGain,
							dGain = suggestedPidValues.dGain
						};


					Trace.WriteLine("= Test initial PID values ===============================");
					bool overshoot, oscillating, rejected;
					TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
						out overshoot, out oscillating, out rejected);

					Trace.WriteLine("");
					if (rejected)
					{
						machineParameters.AddError(new ErrorMsgExtended() { ErrorString = "Already rejected, get better start values" });
						e.Cancel = true;
						return;
					}

					Trace.WriteLine("= Find 'D' ===============================");
					Trace.WriteLine("Find 'D', pass 1");
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.dGain *= 2.0;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						// The gain is capped at 32767 and the loop breaks, even if the test did
						// not reject. In that case "rejected" may still be false, so pass 2 is
						// skipped and the capped gain is halved to 16383.5.
						if (pidParametersToTest.dGain >= 32767)
						{
							pidParametersToTest.dGain = 32767;
							break;	// Can't nesting any higher
						}

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'D', pass 2");
					double deltaD = (pidParametersToTest.dGain - pidParametersToTest.dGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.dGain -= deltaD;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					pidParametersToTest.dGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'D' = {0}", pidParametersToTest.dGain));

					Trace.WriteLine("= Find 'P' ===============================");
					Trace.WriteLine("Find 'P', pass 1");
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.pGain *= 2.0;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						// The same 32767 cap as for D. If the cap is hit without a rejection, the
						// P search ends without the step-back pass.
						if (pidParametersToTest.pGain >= 32767)
						{
							pidParametersToTest.pGain = 32767;
							break;	// Can't nesting any higher
						}

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'P', pass 2");
					double deltaP = (pidParametersToTest.pGain - pidParametersToTest.pGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.pGain -= deltaP;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					pidParametersToTest.pGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'P' = {0}", pidParametersToTest.pGain));

					Trace.WriteLine("= Find 'I' ===============================");
					Trace.WriteLine("Find 'I', pass 1");
					TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
						out overshoot, out oscillating, out rejected);
					Trace.WriteLine("");
					while (!rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}

						pidParametersToTest.iGain *= 2.0;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);

						// The same 32767 cap as for D and P.
						if (pidParametersToTest.iGain >= 32767)
						{
							pidParametersToTest.iGain = 32767;
							break;	// Can't nesting any higher
						}

						Trace.WriteLine("");
					}
					Trace.WriteLine("Find 'I', pass 2");
					double deltaI = (pidParametersToTest.iGain - pidParametersToTest.iGain / 2.0) / 10.0;
					while (rejected)
					{
						if (abortRequested)
						{
							e.Cancel = true;
							return;
						}
						pidParametersToTest.iGain -= deltaI;
						TestPidValuesSpringForceForOscillation(pidParametersConsideredSafe, pidParametersToTest, 0.0,
							out overshoot, out oscillating, out rejected);
						Trace.WriteLine("");
					}
					pidParametersToTest.iGain /= 2.0;
					Trace.WriteLine(string.Format("Found 'I' = {0}", pidParametersToTest.iGain));

					Trace.WriteLine(string.Format("Optimal PID values = {0}", pidParametersToTest.ToString()));
					Trace.WriteLine(string.Format("  Time to measure = {0}", DateTime.Now - startDateTime));

					e.Result = pidParametersToTest;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.DescribeException());
			}
		}
	}
}
