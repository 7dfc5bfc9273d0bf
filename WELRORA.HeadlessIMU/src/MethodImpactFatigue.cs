/*
 * Runs a repeated pendulum impact test on a measurement unit and records the impact count, the
 * accumulated energy and the start and stop times. The public Exec turns off tool protection,
 * initializes the unit and hands off to a private loop. A finally block returns the pendulum to
 * the rest angle even when that loop throws. Each impact is started, then polled until the unit
 * reports a finished state. The loop ends on shear, abort, a failed start, a graceful stop request
 * or the repetition cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

using WELRORA.Lib;
using WELRORA.UtilsManaged;

using System.Diagnostics; // Trace


namespace WELRORA.HeadlessIMU
{
	/// <summary>
	/// Thrown by the impact loop when no finished state arrives within the polling window; it
	/// leaves the public Exec only after the pendulum has been sent back to rest.
	/// </summary>
	[Serializable]
	public class TimoutWaitingForBrakeException : ApplicationException
	{
		public TimoutWaitingForBrakeException() : base() { }
		public TimoutWaitingForBrakeException(string message) : base(message) { }
	}


	/// <summary>
	/// The method carries our the impact fatigue measurement.
	/// </summary>
	[Serializable]
	public class MethodImpactFatigue : BaseMethod
	{
		/// <summary>
		/// Added to TotalEnergyApplied once per completed impact, e.g. 2.5 per impact over 4
		/// impacts gives 10.0. No constructor sets it, so it stays 0 unless assigned.
		/// </summary>
		public double EnergyPerImpact { get; set; }
		public double SpringForceBeforeStartMeasurement { get; set; }

		/// <summary>
		/// The start and brake angles are passed to each impact start, and the rest angle is passed
		/// to every standby call.
		/// </summary>
		public double PendleAngularPositionBeforeStartMeasurement { get; set; }
		public double PendleAngularPositionRest { get; set; }
		public double PendleAngularPositionApplyBrake { get; set; }

		/// <summary>
		/// Checked only after an impact has been counted, so any value of 1 or less still allows
		/// exactly one impact.
		/// </summary>
		public int MaxNrOfRepetitions { get; set; }



		public MethodImpactFatigue()
			: this(null)
		{
		}


		public MethodImpactFatigue(string name)
			: base(name)
		{
			this.MaxNrOfRepetitions = 1000000;

			this.SpringForceBeforeStartMeasurement = 15.0;
			this.PendleAngularPositionBeforeStartMeasurement = 45.0;
			this.PendleAngularPositionRest = -90.0;
			this.PendleAngularPositionApplyBrake = -45.0;
		}


		/// <summary>
		/// Builds a preset with two user table names, a tool protection limit of 20 and a
		/// preference for an ImpactFatigue unit. EnergyPerImpact is left at 0.
		/// </summary>
		public static MethodImpactFatigue GetExampleMethod(string name)
		{
			MethodImpactFatigue method = new MethodImpactFatigue();
			method.Name = name;

			List<string> names = new List<string>();
			names.Add("Bond");
			names.Add("Substrate");
			method.NamesUserTables = names;
			method.defaultToolProtectionLimit = 20;

			method.PreferredMeasurementUnits = new List<MeasurementUnitRequirements>();
			method.PreferredMeasurementUnits.Add(new MeasurementUnitRequirements() { MuType = MeasurementUnitType.ImpactFatigue });

			return method;
		}


		public override UserControl GetUserControlMethod(Window ownerWindow, MachineParameters machineParameters)
		{
			return new UserControlMethodImpactFatigue(this, ownerWindow, machineParameters);
		}


		/// <summary>
		/// Will be called at application start to create a vector of samples. 
		/// </summary>
		/// <returns></returns>
		public override BaseSample GetSample()
		{
			return new SampleImpactFatigue(this);
		}


		/// <summary>
		/// Will be called at application start to create a vector of measurements 
		/// together with GetSample() and the use of M2SmTable
		/// </summary>
		/// <returns></returns>
		public override BaseMeasurement GetMeasurement()
		{
			return new MeasurementImpactFatigue();
		}


		/// <summary>
		/// Units that are not IMUImpactFatigue are skipped without a message here.
		/// </summary>
		public override void InitializeForMeasurement(ISimpleTester tester, IBaseMeasurementUnit measurementUnit)
		{
			base.InitializeForMeasurement(tester, measurementUnit);

			Trace.WriteLine(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.InitializeForMeasurement()", this.GetType().Name));

			if (measurementUnit != null)
			{
				IMUImpactFatigue imu = measurementUnit as IMUImpactFatigue;
				if (imu != null)
				{
					imu.ApplyStandbyImpactFatigue(PendleAngularPositionRest);
				}
			}
		}


		/// <summary>
		/// Returns true on every path that does not throw, including a null unit or a unit of
		/// another type.
		/// </summary>
		public override bool Exec(ISimpleTester simpleTester, IBaseMeasurementUnit measurementUnit, BaseMeasurement m)
		{
			base.Exec(simpleTester, measurementUnit, m);

			string msg = Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " {0}.Exec('{1}')", this.GetType().Name, this.Name);
			Utils.DisplayHeader(msg);

			MeasurementImpactFatigue measurement = m as MeasurementImpactFatigue;
			if (measurementUnit != null)
			{
				IMUImpactFatigue imu = measurementUnit as IMUImpactFatigue;
				if (imu != null)
				{
					if (simpleTester != null) { simpleTester.DisableToolProtection(); }
					imu.InitializeForMeasurement();

					// The pendulum is returned to the rest angle also when the test ends by an
					// exception, such as a brake timeout.
					try
					{
						Exec(simpleTester, imu, measurement);
					}
					finally
					{
						imu.ApplyStandbyImpactFatigue(this.PendleAngularPositionRest);
					}
				}
				else
				{
					Trace.WriteLine("Is no IMUImpactFatigue");
				}
			}

			return true;
		}


		/// <summary>
		/// Results are written into the passed measurement, and the counters are reset first so
		/// that nothing carries over from an earlier run.
		/// </summary>
		private void Exec(ISimpleTester simpleTester, IMUImpactFatigue imu, MeasurementImpactFatigue measurement)
		{
			int impact = 0;
			measurement.NrOfImpactsUntilBreak = 0;
			measurement.TotalEnergyApplied = 0.0;
			// A stop request made before this point is discarded.
			gracefulStopRequested = false;

			if (imu != null)
			{
				measurement.StartTime = DateTime.Now;

				EnFatigueTestState finishedState = EnFatigueTestState.NotFinished;
				while (true)
				{
					string msg = string.Format(CultureInfo.InvariantCulture, " Impact no {0}", 1 + impact);
					Utils.DisplayHeader(msg);

					base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, msg));

					// do a single impact
					if (imu.SingleImpactForFatigueMeasurementStart(this.PendleAngularPositionBeforeStartMeasurement, 
						this.PendleAngularPositionApplyBrake, this.SpringForceBeforeStartMeasurement))
					{
						// The 5 s deadline counts from the moment the start succeeded. Polling
						// every 100 ms gives about 50 checks before the timeout.
						DateTime start = DateTime.Now;
						TimeSpan maxDuration = TimeSpan.FromSeconds(5.0);
						finishedState = imu.SingleImpactForFatigueMeasurementFinished();
						while (finishedState == EnFatigueTestState.NotFinished)
						{
							// A timeout throws instead of breaking, so this impact is not counted
							// and StopTime stays unset.
							if (DateTime.Now > start + maxDuration)
							{
								base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, "Aborted"));
								finishedState = EnFatigueTestState.Aborted;
								throw new TimoutWaitingForBrakeException(string.Format(CultureInfo.InvariantCulture, "Aborting Measurement because of timeout {0:F1} seconds. Consider changing the brake position", maxDuration.TotalSeconds));
							}

							System.Threading.Thread.Sleep(100);
							System.Diagnostics.Trace.Flush();
							finishedState = imu.SingleImpactForFatigueMeasurementFinished();
						}

						// aggregate data
						impact++;
						measurement.NrOfImpactsUntilBreak += 1;
						measurement.TotalEnergyApplied += EnergyPerImpact;

						// After 2 s the unit is queried once more. If the result is still not
						// SheerDetected or Aborted, the loop goes on to the next impact.
						if (finishedState == EnFatigueTestState.DistanceBelowLimit)
						{
							// wait two secs and check for sheared one more time
							System.Threading.Thread.Sleep(2000);
							finishedState = imu.SingleImpactForFatigueMeasurementFinished();
						}
					}
					else
					{
						// A failed start ends the loop without counting an impact.
						base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, "Measurement could not be started"));
						break;
					}

					// exit?
					if (finishedState == EnFatigueTestState.SheerDetected)
					{
						base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, "Sheared"));
						break;
					}

					if (finishedState == EnFatigueTestState.Aborted)
					{
						break;
					}

					if (gracefulStopRequested == true)
					{
						base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, "Graceful stop requested"));
						break;
					}

					if (measurement.NrOfImpactsUntilBreak >= MaxNrOfRepetitions)
					{
						base.ReportProgress(new System.ComponentModel.ProgressChangedEventArgs(0, string.Format(CultureInfo.InvariantCulture, "MaxNrOfRepetitions ({0}) reached", measurement.NrOfImpactsUntilBreak)));
						break;
					}

					System.Diagnostics.Trace.Flush();
				}

				// Reached only when the loop exits by a break.
				measurement.StopTime = DateTime.Now;
			}

			System.Diagnostics.Trace.Flush();
		}
	}
}
