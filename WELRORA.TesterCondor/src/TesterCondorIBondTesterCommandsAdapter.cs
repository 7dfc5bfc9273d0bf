using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using WELRORA.Lib;
using WELRORA.UtilsManaged;
using WELRORA.TesterCondor.Properties;

#pragma warning disable 1591

namespace WELRORA.TesterCondor
{
	/// <summary>
	/// This is TesterCondor implementing the IBondTesterCommand interface. 
	/// This class provides a ActiveX interface that is an adapter to the COM interface, the specific COM interface including the main characteristics of TESTER.X.
	/// </summary>
	[
	ComVisible(true)
	]
	public class TesterCondorIBondTesterCommandsAdapter : TesterCondor, IBondTesterCommands, IBondTesterCommandsRecoverFromToolProtectionError
	{
		#region member variables and members
		private WELRORA.Lib.TesterStateFlags _testerState;

		private WELRORA.Lib.TesterStateFlags testerState
		{
			get
			{
				return _testerState;
			}
			set
			{
				if(_testerState != value)
				{
					_testerState = value;
					Trace.WriteLine("* State = " + _testerState);
				}
			}
		}

		readonly private object syncObject = new LockClass();
		readonly private object syncObjectTextualState = new LockClass();
		private string textualState;

		/// <summary>
		/// current method
		/// Can be accessed only once at any time (could be changed, if necessary)
		/// </summary>
		private WELRORA.Lib.BaseMethod method;

		/// <summary>
		/// current measurement
		/// Can be accessed only once at any time (could be changed, if necessary)
		/// </summary>
		private WELRORA.Lib.BaseMeasurement measurement;

		/// <summary>
		/// path for storing measurement data
		/// default: data must be written to the directory given by the command SetResultsDirectory
		/// </summary>
		private string configDirMeasurementData;

		/// <summary>
		/// shall GetPosition axis perform communication to the specific boards?
		/// </summary>
		private bool doCommunicationForGetPosition = true;

		#region variables for keeping track on the last settings (to filter unnecessary commands)
		/// <summary>
		/// -1 is only a starting value. Initialize replaces it with double.MinValue through
		/// voidLastPositions before any move is allowed.
		/// </summary>
		private double xPosLast = -1;
		private double yPosLast = -1;
		private double zPosLast = -1;
		private double pPosLast = -1;
		private double tPosLast = -1;
		#endregion variables for keeping track on the last settings (to filter unnecessary commands)

		/// <summary>
		/// These flags are set before BeginInvoke and cleared by the matching Report*Ready
		/// callback. IsPositioning reports busy from these flags, not from the axis hardware, so
		/// background moves count as busy until their delegate returns.
		/// </summary>
		private bool waitForXYToFinish = false;
		private bool waitForZPToFinish = false;
		private bool waitForTToFinish = false;
		#endregion member variables and members

		#region delegates
		private delegate void SetAllPositionsHandler(double xPos, double yPos, double zPos, double pPos, double tPos);
		private delegate bool SetPositionLinearAxisHandler(EnLinearAxis axis, double position);
		private delegate bool SetPositionRotationalAxisHandler(EnRotationalAxis axis, double position);
		private delegate bool SetPositionsXYAxesHandler(double xPos, double yPos);
		private delegate bool SetPositionsZPAxesHandler(double zPos, double pPos);
		private delegate void StartTestingHandler(WELRORA.Lib.BaseMethod m);
		#endregion delegates

		#region public interface
		/// <summary>
		/// Constructor
		/// </summary>
		public TesterCondorIBondTesterCommandsAdapter()
		{
			Trace.WriteLine("TesterCondorIBondTesterCommandsAdapter");

			configDirMeasurementData = Path.Combine(configDir, "MeasurementData");
		}

		/// <summary>
		/// Initialize the TesterCondor independent of TesterCondorIBondTesterCommands, i.e. it reads all the configuration,
		/// but don't execute all initialization stuff, i.e. it won't initialize the XYZ-stages, ADCs, ADU etc.
		/// All the stuff if necessary is done when TesterCondorIBondTesterCommandsAdapter.Initialize is called explicitly
		/// (<see cref="TesterCondorIBondTesterCommandsAdapter.Initialize"/>)
		/// </summary>
		public override void Initialize()
		{
			Trace.WriteLine("Initialize");

			voidLastPositions();

			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;

#pragma warning disable 162
			Trace.WriteLine(string.Format("longlastingCommandsInBackground = {0}", settings.longlastingCommandsInBackground));
			if(settings.longlastingCommandsInBackground)
			{
				if(!IsBusy())
				{
					TesterStateStruct.Initializing = true;
					Action action = new Action(() => this.InitializationSync());
					action.BeginInvoke(null, null);
				}
				return;
			}
#pragma warning restore 162
			InitializationSync();
		}

		/// <summary>
		/// Checks if TesterCondor is busy, i.e. testing is in progress, or any axis is positioning, or some initialization is in progress
		/// </summary>
		private bool IsBusy()
		{
			// Refreshes TesterStateStruct before its Homing, Initializing and Testing flags are
			// read below.
			UpdateTesterState();

			return IsPositioning() || TesterStateStruct.Homing || TesterStateStruct.Initializing
                || TesterStateStruct.Testing;
		}

		/// <summary>
		/// Gets a value indicating whether some positioning is in progress
		/// </summary>
		private bool IsPositioning()
		{
			if(iAxisX != null)
			{
				TesterStateStruct.PositioningX = iAxisX.Active;
			}
			else
			{
				TesterStateStruct.PositioningX = false;
			}
			if(iAxisY != null)
			{
				TesterStateStruct.PositioningY = iAxisY.Active;
			}
			else
			{
				TesterStateStruct.PositioningY = false;
			}
			if(iAxisZ != null)
			{
				TesterStateStruct.PositioningZ = iAxisZ.Active;
			}
			else
			{
				TesterStateStruct.PositioningZ = false;
			}
			if(iAxisP != null)
			{
				TesterStateStruct.PositioningP = iAxisP.Active;
			}
			else
			{
				TesterStateStruct.PositioningP = false;
			}
			if(iAxisT != null)
			{
				TesterStateStruct.PositioningT = iAxisT.Active;
			}
			else
			{
				TesterStateStruct.PositioningT = false;
			}

			// The Positioning* flags in TesterStateStruct are refreshed from the axes' Active
			// state. The return value depends only on the pending background moves.
			return waitForXYToFinish || waitForZPToFinish || waitForTToFinish;
		}

		/// <summary>
		/// checks, if it is safe to move, i.e. no initialization must be done, homing not necessary and ToolProtectionArmed
		/// </summary>
		/// <returns>true, if movement is allowed, else false</returns>
		private bool IsSafeToMove()
		{
			// Checked first, so a tester that needs homing or initialization, or that has a tool
			// protection error, rejects moves without querying the axes.
			if((TesterStateStruct.MustBeHomed == true)
				|| (TesterStateStruct.MustBeInitialized == true)
				|| (TesterStateStruct.ToolProtectionError == true))
			{
				Trace.WriteLine("IsSafeToMove = false");
				return false;
			}

			if(IsBusy())
			{
				Trace.WriteLine("IsSafeToMove = false");
                Trace.WriteLine("TesterState = " + TesterStateStruct);
                Trace.WriteLine("waitForXYToFinish = " + waitForXYToFinish);
                Trace.WriteLine("waitForZPToFinish = " + waitForZPToFinish);
                Trace.WriteLine("waitForTToFinish  = " + waitForTToFinish);
				return false;
			}

			// Tool protection must be armed only while a measurement unit is loaded. With no unit
			// loaded, the ADC state is not checked.
			if(iHead.CurrentlyLoadedMeasurementUnit != null)
			{
				if(iAdc.ToolProtectionActive == false)
				{
					Trace.WriteLine("IsSafeToMove = false (ToolProtection not active)");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// sets the position of TESTER
		/// Please inform the failure or the error of any interface function by defining any enum of ERROR_CODE and calling SetLastError
		/// </summary>
		/// <param name="axis">describes the axis</param>
		/// <param name="position">describes the position</param>
		public void SetPosition(int axis, double position)
		{
			Trace.WriteLine(Utils.Timestamp + " SetPosition");

			// SetPosition checks safety here, and SetLinearPosition and SetRotationalPosition
			// check it again in background mode. IsSafeToMove calls IsBusy, so a move still
			// running in the background rejects a new one.
			if(!IsSafeToMove())
			{
				return;
			}

			ControlAxesManually(false);

			// Axis numbers follow GetAxisInformation: 0..2 are X, Y, Z in meters, 3..4 are P, T in
			// radians. Any other number is only traced.
			switch(axis)
			{
				case 0:
				{
					// Voiding the cache makes the next SetAllPositions command this axis again,
					// even if its target equals the last one sent through SetAllPositions.
					xPosLast = double.MinValue;
					SetLinearPosition(EnLinearAxis.x_Axis, position);
					break;
				}
				case 1:
				{
					yPosLast = double.MinValue;
					SetLinearPosition(EnLinearAxis.y_Axis, position);
					break;
				}
				case 2:
				{
					zPosLast = double.MinValue;
					SetLinearPosition(EnLinearAxis.z_Axis, position);
					break;
				}
				case 3:
				{
					pPosLast = double.MinValue;
					SetRotationalPosition(EnRotationalAxis.p_Axis, position);
					break;
				}
				case 4:
				{
					tPosLast = double.MinValue;
					SetRotationalPosition(EnRotationalAxis.t_Axis, position);
					break;
				}
				default:
					Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "axis no {0} not supported", axis));
					break;
			}
		}

		/// <summary>
		/// set the position of the linear axes
		/// </summary>
		/// <param name="axis">X, Y or Z</param>
		/// <param name="position">position in meter</param>
		public void SetLinearPosition(EnLinearAxis axis, double position)
		{
			// Position is given in meters and shown in µm, e.g. 0.0015 m is shown as "1500.0
			// [µm]".
			SetTextualState(string.Format(CultureInfo.InvariantCulture, "SetLinearPosition({0}, {1:F1} [µm])", axis, position * 1e6));

#pragma warning disable 162
			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;
			if(settings.longlastingCommandsInBackground)
			{
				if(!IsSafeToMove())
				{
					return;
				}
				// Only X, Y and Z are handled. X and Y share the XY busy flag, and Z shares the ZP
				// flag with P.
				switch(axis)
				{
					case EnLinearAxis.x_Axis:
					{
						waitForXYToFinish = true;
						SetPositionLinearAxisHandler handler = new SetPositionLinearAxisHandler(SetPositionLinearAxis);
						handler.BeginInvoke(axis, position, new AsyncCallback(ReportXYReady), null);
						break;
					}
					case EnLinearAxis.y_Axis:
					{
						waitForXYToFinish = true;
						SetPositionLinearAxisHandler handler = new SetPositionLinearAxisHandler(SetPositionLinearAxis);
						handler.BeginInvoke(axis, position, new AsyncCallback(ReportXYReady), null);
						break;
					}
					case EnLinearAxis.z_Axis:
					{
						waitForZPToFinish = true;
						SetPositionLinearAxisHandler handler = new SetPositionLinearAxisHandler(SetPositionLinearAxis);
						handler.BeginInvoke(axis, position, new AsyncCallback(ReportZPReady), null);
						break;
					}
				}
				// In background mode the call returns right away. The host must poll
				// GetTesterState for Positioning/Busy to learn when the move has finished.
				return;
			}
#pragma warning restore 162
			SetPositionLinearAxis(axis, position);
		}

		/// <summary>
		/// set the position of the rotational axes
		/// </summary>
		/// <param name="axis">P or T</param>
		/// <param name="position">angle in radians</param>
		public void SetRotationalPosition(EnRotationalAxis axis, double position)
		{
			// Angle is given in radians and shown in degrees, e.g. π/2 is shown as "90.0 [º]".
			SetTextualState(string.Format(CultureInfo.InvariantCulture, "SetRotationalPosition({0}, {1:F1} [º])", axis, radiansToDegree * position));

#pragma warning disable 162
			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;
			if(settings.longlastingCommandsInBackground)
			{
				if(!IsSafeToMove())
				{
					return;
				}
				switch(axis)
				{
					case EnRotationalAxis.p_Axis:
					{
						waitForZPToFinish = true;
						SetPositionRotationalAxisHandler handler = new SetPositionRotationalAxisHandler(SetPositionRotationalAxis);
						handler.BeginInvoke(axis, position, new AsyncCallback(ReportZPReady), null);
						break;
					}
					case EnRotationalAxis.t_Axis:
					{
						waitForTToFinish = true;
						SetPositionRotationalAxisHandler handler = new SetPositionRotationalAxisHandler(SetPositionRotationalAxis);
						handler.BeginInvoke(axis, position, new AsyncCallback(ReportTReady), null);
						break;
					}
				}
				return;
			}
#pragma warning restore 162
			SetPositionRotationalAxis(axis, position);
		}

		/// <summary>
		/// set the position of all axes, there must be axes that are not availiable / not used in the corresponding host computer interface, for this axes some fixed default value will be defined
		/// </summary>
		/// <param name="xPos">XAxis position in meter</param>
		/// <param name="yPos">YAxis position in meter</param>
		/// <param name="zPos">ZAxis position in meter</param>
		/// <param name="pPos">Rotation Horizontal Axis position in radians</param>
		/// <param name="tPos">Rotation Vertical Axis position in radians</param>
		public void SetAllPositions(double xPos, double yPos, double zPos, double pPos, double tPos)
		{
			Trace.WriteLine(Utils.Timestamp + string.Format(CultureInfo.InvariantCulture, " SetAllPositions({0:F1} [µm], {1:F1} [µm], {2:F1} [µm], {3:F2} [º], {4:F2} [º])", xPos * 1e6, yPos * 1e6, zPos * 1e6, radiansToDegree * pPos, radiansToDegree * tPos));

#pragma warning disable 162
			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;
			if(settings.longlastingCommandsInBackground)
			{
				// If a move is not allowed, nothing happens and no error is recorded. The host
				// only sees that the position did not change.
				if(IsSafeToMove())
				{
					ControlAxesManually(false);

					// Only the axis pairs whose target differs from the last commanded target are
					// started, so a repeated call with unchanged coordinates sends no command. The
					// cache is updated before the move starts, so a failed or aborted move still
					// counts as done until voidLastPositions runs.
					if((xPosLast != xPos) || (yPosLast != yPos))
					{
						waitForXYToFinish = true;
						xPosLast = xPos;
						yPosLast = yPos;
						SetPositionsXYAxesHandler handler = new SetPositionsXYAxesHandler(SetPositionsXYAxes);
						handler.BeginInvoke(xPos, yPos, new AsyncCallback(ReportXYReady), null);
					}
					if((zPosLast != zPos) || (pPosLast != pPos))
					{
						waitForZPToFinish = true;
						zPosLast = zPos;
						pPosLast = pPos;
						SetPositionsZPAxesHandler handler = new SetPositionsZPAxesHandler(SetPositionsZPAxes);
						handler.BeginInvoke(zPos, pPos, new AsyncCallback(ReportZPReady), null);
					}
					if(tPosLast != tPos)
					{
						waitForTToFinish = true;
						tPosLast = tPos;
						SetPositionRotationalAxisHandler handler = new SetPositionRotationalAxisHandler(SetPositionRotationalAxis);
						handler.BeginInvoke(EnRotationalAxis.t_Axis, tPos, new AsyncCallback(ReportTReady), null);
					}
				}
				return;
			}
#pragma warning restore 162
			// Synchronous order: XY first, then Z with P, then T. Each step blocks until its call
			// returns.
			SetPositionsXYAxes(xPos, yPos);
			SetPositionsZPAxes(zPos, pPos);
			SetPositionRotationalAxis(EnRotationalAxis.t_Axis, tPos);
		}

		/// <summary>
		/// Callback to be used in the BeginInvoke context.
		/// </summary>
		private void ReportXYReady(System.IAsyncResult result)
		{
			// Runs on a thread-pool thread when the delegate completes, whether or not the move
			// succeeded.
			waitForXYToFinish = false;
		}

		/// <summary>
		/// Callback to be used in the BeginInvoke context.
		/// </summary>
		private void ReportZPReady(System.IAsyncResult result)
		{
			waitForZPToFinish = false;
		}

		/// <summary>
		/// Callback to be used in the BeginInvoke context.
		/// </summary>
		private void ReportTReady(System.IAsyncResult result)
		{
			waitForTToFinish = false;
		}

		/// <summary>
		/// Get a actual position of TESTER
		/// </summary>
		/// <param name="axis">describes the axis</param>
		/// <returns>position, unit is looked up by GetAxisInformation</returns>
		public double GetPosition(int axis)
		{
			// UpdatePosition is called on the stage that owns the axis, so X and Y (and likewise Z
			// and P) are refreshed together before the cached axis value is read.
			if(doCommunicationForGetPosition)
			{
				switch(axis)
				{
					case 0:
					{
						if(iDualStageXY != null)
						{
							iDualStageXY.UpdatePosition();
						}
						break;
					}
					case 1:
					{
						if(iDualStageXY != null)
						{
							iDualStageXY.UpdatePosition();
						}
						break;
					}
					case 2:
					{
						if(iDualStageZP != null)
						{
							iDualStageZP.UpdatePosition();
						}
						break;
					}
					case 3:
					{
						if(iDualStageZP != null)
						{
							iDualStageZP.UpdatePosition();
						}
						break;
					}
					case 4:
					{
						if(iDualStageT != null)
						{
							iDualStageT.UpdatePosition();
						}
						break;
					}
					default:
					{
						Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "axis no {0} not supported", axis));
						// Unknown axes return 0.0 without communication, the same value that is
						// returned for an axis that is not present.
						return 0.0;
					}
				}
			}

			switch (axis)
			{
				case 0:
				{
					if (iAxisX != null)
					{
						return iAxisX.PositionLinear;
					}
					return 0.0;
				}
				case 1:
				{
					if (iAxisY != null)
					{
						return iAxisY.PositionLinear;
					}
					return 0.0;
				}
				case 2:
				{
					if (iAxisZ != null)
					{
						return iAxisZ.PositionLinear;
					}
					return 0.0;
				}
				case 3:
				{
					if (iAxisP != null)
					{
						return iAxisP.PositionRotational;
					}
					return 0.0;
				}
				case 4:
				{
					if (iAxisT != null)
					{
						return iAxisT.PositionRotational;
					}
					return 0.0;
				}
				default:
				{
					Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "axis no {0} not supported", axis));
					return 0.0;
				}
			}
		}

		/// <summary>
		/// query the position of the linear axes in meter
		/// </summary>
		/// <param name="axis">X, Y or Z</param>
		/// <returns>position in meter</returns>
		public double GetLinearPosition(EnLinearAxis axis)
		{
			return GetPositionLinearAxis(axis);
		}

		/// <summary>
		/// query the position of the rotational axes
		/// </summary>
		/// <param name="axis">P or T</param>
		/// <returns>angle in radians</returns>
		public double GetRotationalPosition(EnRotationalAxis axis)
		{
			return GetPositionRotationalAxis(axis);
		}

		/// <summary>
		/// Get all actual positions
		/// </summary>
		/// <param name="x">return value of x-position</param>
		/// <param name="y">return value of y-position</param>
		/// <param name="z">return value of z-position</param>
		/// <param name="p">return value of p-position</param>
		/// <param name="t">return value of t-position</param>
		public void GetAllPositions(out double x, out double y, out double z, out double p, out double t)
		{
			// With doCommunicationForGetPosition false, the values are the last positions cached
			// in the axis objects.
			if(doCommunicationForGetPosition)
			{
				if(iDualStageXY != null)
				{
					iDualStageXY.UpdatePosition();
				}
				if(iDualStageZP != null)
				{
					iDualStageZP.UpdatePosition();
				}
				if(iDualStageT != null)
				{
					iDualStageT.UpdatePosition();
				}
			}

			if(iAxisX != null)
			{
				x = iAxisX.PositionLinear;
			}
			else
			{
				x = 0.0;
			}
			if(iAxisY != null)
			{
				y = iAxisY.PositionLinear;
			}
			else
			{
				y = 0.0;
			}
			if(iAxisZ != null)
			{
				z = iAxisZ.PositionLinear;
			}
			else
			{
				z = 0.0;
			}
			if(iAxisP != null)
			{
				p = iAxisP.PositionRotational;
			}
			else
			{
				p = 0.0;
			}
			if(iAxisT != null)
			{
				t = iAxisT.PositionRotational;
			}
			else
			{
				t = 0.0;
			}
		}

		/// <summary>
		/// Get the State of TESTER (close to former Ready-Bit) [03153-03054]
		/// </summary>
		public WELRORA.Lib.TesterStateFlags GetTesterState()
		{
			if(ts.TraceVerbose)
			{
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "GetState -> {0}", testerState));
			}

			// The tool protection error is refreshed before the flags are combined, so the
			// returned state reflects the current ADC reading.
			UpdateToolProtectionError();

			if(errorMsgContainer.ErrorCount > 0)
			{
				TesterStateStruct.Error = true;
			}
			else
			{
				TesterStateStruct.Error = false;
			}

			// Every flag listed below is overwritten from the current state on each call. Only
			// bits not listed keep their previous value in testerState.
			WELRORA.Lib.TesterStateFlags state = this.testerState;
			state = SetState(state, WELRORA.Lib.TesterStateFlags.ToolProtectionError, TesterStateStruct.ToolProtectionError);
			// IsPositioning is called before IsBusy, and IsBusy calls it again, so the
			// Positioning* fields end up refreshed on each poll.
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Positioning, IsPositioning());
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Busy, IsBusy());
			state = SetState(state, WELRORA.Lib.TesterStateFlags.CommunicationError, TesterStateStruct.CommunicationError);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Error, TesterStateStruct.Error);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Homing, TesterStateStruct.Homing);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Initializing, TesterStateStruct.Initializing);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.JoysticksEnabled, TesterStateStruct.JoysticksEnabled);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.MustBeHomed, TesterStateStruct.MustBeHomed);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.MustBeInitialized, TesterStateStruct.MustBeInitialized);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.SelectingSensor, TesterStateStruct.SelectingSensor);
			state = SetState(state, WELRORA.Lib.TesterStateFlags.Testing, TesterStateStruct.Testing);
			this.testerState = state;

			// While communication is down, each poll reports ERR_CommFailure; ErrorMayBeAdded keeps
			// one entry of it.
			if(TesterStateStruct.CommunicationError)
			{
				AddError(new ErrorMsgExtended{enError = EnError.ERR_CommFailure, ErrorString = "no communication with Condor"});
			}

			return this.testerState;
		}

		/// <summary>
		/// Gets a textual description of the actual state, e.g. the initialization phase or the step that is done at the moment
		/// </summary>
		/// <returns>a status message</returns>
		public string GetTextualState()
		{
			// The text can be written by the ProgressChanged handler on a background thread, so
			// reads and writes share this lock.
			lock(syncObjectTextualState)
			{
				return textualState;
			}
		}

        /// <summary>
		/// HomeAllAxes starts the homing procedure to reference the axes (meaning driving into positive limit detectours, setting position=0 and moving back)
		/// </summary>
        public override void HomeAllAxes()
        {
            Trace.WriteLine(Utils.Timestamp + " HomeAllAxes");

			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;

			// In background mode the call is ignored while the tester is busy. Homing is set
			// before the worker starts, so a second call right after the first is also ignored.
			if(settings.longlastingCommandsInBackground)
			{
				if(!IsBusy())
				{
					TesterStateStruct.Homing = true;
					Action action = new Action(() => this.HomeAllAxesSync());
					action.BeginInvoke(null, null);
				}
			}
			else
			{
				HomeAllAxesSync();
			}
			// Runs as soon as homing has started, not when it has finished.
			voidLastPositions();
        }

		/// <summary>
		/// Set the last positions for avoiding unnecessary repositioning commands
		/// </summary>
		private void voidLastPositions()
		{
			// double.MinValue never equals a real target, so the next SetAllPositions moves every
			// axis. Reset, homing, manual control, testing and Initialize call this because each
			// can leave the axes somewhere other than the cached targets.
			xPosLast = double.MinValue;
			yPosLast = double.MinValue;
			zPosLast = double.MinValue;
			pPosLast = double.MinValue;
			tPosLast = double.MinValue;
		}

		/// <summary>
		/// TESTER use MANUAL CONTROL is on
		/// </summary>
		public void ManualControl()
		{
			Trace.WriteLine("ManualControl");

			// Manual control is refused while anything is moving, homing, initializing or testing.
			// ExternalControl has no such check.
			if(!IsBusy())
			{
				ControlAxesManually(true);
				voidLastPositions();
			}
		}

		/// <summary>
		/// TESTER use MANUAL CONTROL is off
		/// </summary>
		public void ExternalControl()
		{
			Trace.WriteLine("ExternalControl");

			ControlAxesManually(false);
		}

		/// <summary>
		/// RetrieveMeasurementResults is for getting results of last measurement (only for TESTER.X)
		/// </summary>
		/// <param name="peakForce">peak force of the force curve Rev in ÷N</param>
		/// <param name="endForce">end force of force curve Rev in ÷N</param>
		/// <param name="fileName">File name of recorded TESTER data Rev</param>
		/// <returns><see langword="true"/>, if the results are available; <see langword="false"/> otherwise</returns>
		public bool RetrieveMeasurementResults(out double peakForce, out double endForce, out string fileName)
		{
			if (measurement != null)
			{
				// Only force measurements provide results. Any other measurement type returns
				// false, just like when no test has run yet.
				MeasurementForce mf = measurement as MeasurementForce;
				if (mf != null)
				{
					fileName = measurement.PathName;
					peakForce = mf.PeakForce;
					endForce = mf.EndForce;
					return true;
				}
			}
			Trace.WriteLine("No measurement results");
			fileName = null;
			peakForce = 0d;
			endForce = 0d;
			return false;
		}

		/// <summary>
		/// reset TesterCondor
		/// </summary>
		public override void Reset()
		{
			Trace.WriteLine("Reset");

			base.Reset();

			// The tool protection limit is restored only when an ADC exists. The error list is
			// cleared in either case.
			if(iAdc != null)
			{
				iAdc.Initialize();
				SetToolProtectionLimit(defaultToolProtectionLimit);
				TesterStateStruct.Error = false;
			}
			errorMsgContainer.Clear();
			voidLastPositions();
		}

		/// <summary>
		/// query number of stored error messages
		/// </summary>
		/// <returns>number of stored error messages</returns>
		public int GetNumberOfErrors()
		{
			return errorMsgContainer.ErrorCount;
		}

		/// <summary>
		/// query a error message
		/// </summary>
		/// <param name="index">index of the error (starting with 0)</param>
		/// <returns>ErrorMsgPack if the index is valid, else null</returns>
		public ErrorMsg GetError(int index)
		{
			// A negative index is not rejected here and is passed on to GetErrorMsg.
			if (index < errorMsgContainer.ErrorCount)
			{
				ErrorMsgExtended err = errorMsgContainer.GetErrorMsg(index);
				return new ErrorMsg(err);
			}
			return null;
		}

		/// <summary>
		/// Abort can be called from a parallel thread and breaks an time consuming method like GoToPosition
		/// </summary>
		public override void Abort()
		{
			// The error is recorded before base.Abort so that the host can see the abort cause in
			// GetError while the running command unwinds.
			AddError(new ErrorMsgExtended { enError = EnError.ERR_Abort, ErrorString = "Manual Abort" });
			base.Abort();
		}

		/// <summary>
		/// transfer the method information to TesterCondor
		/// </summary>
		/// <param name="fileName">e.g. "C:\\TESTER\\Methods\\Force\\Force_Adjust.fmeth"</param>
		public void SendMethod(string fileName)
		{
			Trace.WriteLine(string.Format("SendMethod('{0}')", fileName));
			// Replaces the previous method even when reading fails, so after a failed SendMethod
			// the method is null and StartTesting reports ERR_NoMethodLoaded.
			method = Factories.XmlReadMethod(fileName);

			if(method == null)
			{
				AddError(new ErrorMsgExtended{enError=EnError.ERR_MethodNotRecognized, ErrorString=string.Format(CultureInfo.InvariantCulture, "The file '{0}' does not seem to represent a WELRORA method", fileName)});
			}
		}

		/// <summary>
		/// The third argument is traced only and does not affect the behavior.
		/// </summary>
		private void HandleSensorSelection(IMeasurementUnit mu, int positionId, bool mustBeInUnloadPositionToChangeSensor, double changeSensorHeight)
		{
			Trace.WriteLine(CultureInfo.InvariantCulture, string.Format("HandleSensorSelection(positionId={0}, {1} , {2:F1} [µm])", positionId, mustBeInUnloadPositionToChangeSensor, 1e6 * changeSensorHeight));

			if(IsSafeToMove())
			{
				double oldZPos = GetPositionLinearAxis(EnLinearAxis.z_Axis);
				// Z is lowered to changeSensorHeight only when it is above that height, and it is
				// moved back to the old height after the sensor change. Both moves are
				// synchronous.
				bool have_to_move = (oldZPos > changeSensorHeight);
				if(have_to_move)
				{
					Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Must move Z-pos from {0:F1} [µm] to {1:F1} [µm] before changing sensor", 1e6 * oldZPos, 1e6 * changeSensorHeight));
					SetPositionLinearAxis(EnLinearAxis.z_Axis, changeSensorHeight);
				}
				mu.SelectSensorBySensorInfo(positionId);
				if(have_to_move)
				{
					Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Sensor changed, moving Z-pos back to {0:F1} [µm]", 1e6 * oldZPos));
					SetPositionLinearAxis(EnLinearAxis.z_Axis, oldZPos);
				}
			}
		}

		private void HandleSensorSelection(IMeasurementUnit mu, int positionId)
		{
			Trace.WriteLine(string.Format("HandleSensorSelection(positionId={0})", positionId));

			if(IsSafeToMove())
			{
				mu.SelectSensorBySensorInfo(positionId);
			}
		}

		/// <summary>
		/// deprecated, use SelectSensorByMethod()
		/// </summary>
		/// <param name="changeSensorHeight"></param>
		[Obsolete]
		public void SelectSensorByMethod(double changeSensorHeight)
		{
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SelectSensorByMethod({0:F1} [µm])", 1e6 * changeSensorHeight));

			if(method != null && iHead != null)
			{
				IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
				int positionId;
				bool mustBeInUnloadPositionToChangeSensor;
				bool sensorToolSetMatching;
				SensorInfo sensor;

				// The sensor is changed only when FindBestSensorAndTools reports that the change
				// requires the unload position. Otherwise this call does nothing.
				if(mu != null && mu.FindBestSensorAndTools(method.PreferredMeasurementUnits, out positionId, out mustBeInUnloadPositionToChangeSensor, out sensorToolSetMatching, out sensor))
				{
					if(mustBeInUnloadPositionToChangeSensor)
					{
						// The tool-set match flag is passed where the overload expects the
						// unload-position flag. That parameter is only traced.
						HandleSensorSelection(mu, positionId, sensorToolSetMatching, changeSensorHeight);
					}
				}
			}
		}

		/// <summary>
		/// selects the sensor that best matches the currently loaded method and current MU
		/// </summary>
		public void SelectSensorByMethod()
		{
			Trace.WriteLine("SelectSensorByMethod()");

			if(method != null && iHead != null)
			{
				IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
				int positionId;
				bool mustBeInUnloadPositionToChangeSensor;
				bool sensorToolSetMatching;
				SensorInfo sensor;

				if(mu != null && mu.FindBestSensorAndTools(method.PreferredMeasurementUnits, out positionId, out mustBeInUnloadPositionToChangeSensor, out sensorToolSetMatching, out sensor))
				{
					if(mustBeInUnloadPositionToChangeSensor)
					{
						HandleSensorSelection(mu, positionId);
					}
				}
			}
		}

		/// <summary>
		/// deprecated, use SelectSensorByIndex(int)
		/// </summary>
		/// <param name="changeSensorHeight"></param>
		/// <param name="index"></param>
		[Obsolete]
		public void SelectSensorByIndex(double changeSensorHeight, int index)
		{
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SelectSensorByIndex({0:F1} [µm], '{1}')", 1e6 * changeSensorHeight, index));

			if(iHead != null)
			{
				IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
				int positionId;
				bool mustBeInUnloadPositionToChangeSensor;
				bool sensorToolSetMatching;

				// FindSensorByIndex decides if the index is valid. An index it does not accept
				// leaves the sensor unchanged without recording an error.
				if(mu != null && mu.FindSensorByIndex(index, out positionId, out mustBeInUnloadPositionToChangeSensor, out sensorToolSetMatching))
				{
					if(mustBeInUnloadPositionToChangeSensor)
					{
						HandleSensorSelection(mu, positionId, sensorToolSetMatching, changeSensorHeight);
					}
				}
			}
		}

		/// <summary>
		/// selects the sensor with the indicated index
		/// </summary>
		/// <param name="index">index of the sensor to be selected (use GetNumberOfSensors() to determine the number of sensors available on the currently inserted MU)</param>
		public void SelectSensorByIndex(int index)
		{
			Trace.WriteLine(string.Format("SelectSensorByIndex('{0}')", index));

			if(iHead != null)
			{
				IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
				int positionId;
				bool mustBeInUnloadPositionToChangeSensor;
				bool sensorToolSetMatching;

				if(mu != null && mu.FindSensorByIndex(index, out positionId, out mustBeInUnloadPositionToChangeSensor, out sensorToolSetMatching))
				{
					if(mustBeInUnloadPositionToChangeSensor)
					{
						HandleSensorSelection(mu, positionId);
					}
				}
			}
		}

		/// <summary>
		/// StartTesting is the start signal for the obtained method
		/// </summary>
		public void StartTesting()
		{
			Trace.WriteLine("StartTesting");

			voidLastPositions();

			if(method != null)
			{
				if(ts.TraceInfo)
				{
					Trace.WriteLine("method = " + method);
				}

#pragma warning disable 162
				WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;
				if(settings.longlastingCommandsInBackground)
				{
					// In background mode, if moving is not allowed the test is not started and no
					// error is recorded.
					if(IsSafeToMove())
					{
						// Testing is set before BeginInvoke, so polls made right after this call
						// already report Busy.
						TesterStateStruct.Testing = true;
						// The tool protection limit is reset to its default only in background
						// mode. The synchronous path uses whatever limit is currently set.
						SetToolProtectionLimit(defaultToolProtectionLimit);
						ControlAxesManually(false);

						StartTestingHandler handler = new StartTestingHandler(StartTestingSync);
						handler.BeginInvoke(method, null, null);
					}
				}
				else
				{
					StartTestingSync(method);
				}
				return;
#pragma warning restore 162
			}

			AddError(new ErrorMsgExtended { enError = EnError.ERR_NoMethodLoaded, ErrorString = "No method has been uploaded yet" });
		}

		/// <summary>
		/// Set the brightness of the light for etalon eyepiece and lamp for optical head
		/// </summary>
		/// <param name="lightPercentage">Sets the brightness of the light for etalon eyepiece and lamp for optical head. Light percentage between 0 (off) and 1 (maximum brightness)</param>
		public void SetLight(double lightPercentage)
		{
			if(iHead != null)
			{
				iHead.SetLight(lightPercentage);
			}
		}

		/// <summary>
		/// query the allowed reference area of an axis
		/// </summary>
		/// <param name="axis">axis for which the specification should be obtained</param>
		/// <param name="positionMin">minimum of the reference area of the actual axis</param>
		/// <param name="positionMax">maximum of the reference area of the actual axis</param>
		/// <returns><see langword="true"/> if the axis is supported; <see langword="false"/> otherwise</returns>
		public bool GetWorkAreaLinearAxis(EnLinearAxis axis, out double positionMin, out double positionMax)
		{
			IAxisLinear ap = GetAxisParameter(axis);
			if(ap != null)
			{
				positionMin = ap.LinearWorkAreaMin;
				positionMax = ap.LinearWorkAreaMax;
				return true;
			}
			positionMin = 0.0;
			positionMax = 0.0;
			return false;
		}

		/// <summary>
		/// query the allowed reference area of an axis
		/// </summary>
		/// <param name="axis">axis for which the specification should be obtained</param>
		/// <param name="positionMin">minimum of the reference area of the actual axis</param>
		/// <param name="positionMax">maximum of the reference area of the actual axis</param>
		/// <returns><see langword="true"/> if the axis is supported; <see langword="false"/> otherwise</returns>
		public bool GetWorkAreaRotationalAxis(EnRotationalAxis axis, out double positionMin, out double positionMax)
		{
			IAxisRotational ap = GetAxisParameter(axis);
			if(ap != null)
			{
				positionMin = ap.RotationalWorkAreaMin;
				positionMax = ap.RotationalWorkAreaMax;
				return true;
			}
			positionMin = 0.0;
			positionMax = 0.0;
			return false;
		}

		/// <summary>
		/// get the index of the current active sensor
		/// </summary>
		/// <returns>index number lower than GetNumberOfSensors</returns>
		public int GetIndexCurrentSensor()
		{
			string serial = null;

			if(iHead != null)
			{
				SensorInfo current_sensor = iHead.CurrentlyActiveSensor;
				if(current_sensor != null)
				{
					serial = current_sensor.SerialNumber;
				}

				// The active sensor is matched to the unit's sensor list by serial number,
				// ignoring case.
				if(!string.IsNullOrEmpty(serial))
				{
					IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
					if (mu != null)
					{
						List<SensorInfo> sensors = mu.Sensors;
						if(sensors != null)
						{
							for(int i=0; i < sensors.Count; i++)
							{
								SensorInfo si = sensors[i];

								if(si != null)
								{
									string sensorSerial = si.SerialNumber;
									if(!string.IsNullOrEmpty(sensorSerial))
									{
										if(string.Compare(serial, sensorSerial, true) == 0)
										{
											return i;
										}
									}
								}
							}
						}
					}
				}
			}
			// 0 is also returned when no head, sensor or match exists, so it cannot be told apart
			// from the first sensor.
			return 0;	// default
		}

		/// <summary>
		/// get the number of available sensors
		/// </summary>
		/// <returns>typically 1 / 2 (means no sensor selectable, if 0) / 3</returns>
		public int GetNumberOfSensors()
		{
			if(iHead != null)
			{
				IMeasurementUnit mu = iHead.CurrentlyLoadedMeasurementUnit;
				if (mu != null && mu.Sensors != null)
				{
					return mu.Sensors.Count;
				}
			}
			return 0;
		}

		/// <summary>
		/// returns TimeStamp of Interface Definition of IBondTesterCommands
		/// </summary>
		public long GetInterfaceVersionTimeStamp()
		{
			return new DateTime(2009, 5, 12).Ticks;
		}

		/// <summary>
		/// Set a log file for the communication between the Host Computer and TESTER
		/// if no log file is indicated (by setting an empty string as file name) the log file will be disabled
		/// if there is no file saved in the directory, which we can get write access (configuration data in ProgramData or AppData), a fitting log file will be created
		/// </summary>
		/// <param name="logFile"></param>
		public void SetLogFile(string logFile)
		{
			Trace.WriteLine(string.Format("SetLogFile('{0}')", logFile));

			// An empty or null name resets logging to the default setup instead of disabling it
			// here.
			if(!string.IsNullOrEmpty(logFile))
			{
				try
				{
					// A bare file name is taken in the current directory.
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
					Utils.InitLoggingSwitchLogfile(logFile, false);
					Trace.WriteLine(Utils.ProgramInfo);
				}
				catch(Exception exc)
				{
					Trace.WriteLine(Utils.DescribeException(exc));
				}
			}
			else
			{
				Utils.SetupLoggingWithCleaning();
			}
		}

		/// <summary>
		/// Flushes the log file.
		/// </summary>
		public void FlushLogFile()
		{
			Trace.WriteLine("FlushLogFile");
			Trace.Flush();
		}

		/// <summary>
		/// Specifies, where the measurements / results will be written to.
		/// </summary>
		/// <param name="directory">directory, where the measurements / results will be stored</param>
		public void SetResultsDirectory(string directory)
		{
			Trace.WriteLine(string.Format("SetResultsDirectory('{0}')", directory));
			// Not validated. The directory is created only when a measurement is written, so a bad
			// path surfaces only as an error after the test.
			this.configDirMeasurementData = directory;
		}

		/// <summary>
		/// Returns the total number of axes.
		/// </summary>
		public int GetMaxNumberOfAxes()
		{
			return 5;
		}

		/// <summary>
		/// Returns informations about the axis.
		/// </summary>
		/// <param name="axis">number of the axis (between 0 and MaxNumberOfAxes-1)</param>
		/// <param name="positionMin">the smallest possible position of the corresponding axis</param>
		/// <param name="positionMax">the biggest possible position of the corresponding axis</param>
		/// <param name="unit">unit of the corresponding axis</param>
		/// <returns><see langword="true"/>, if the axis is supported; <see langword="false"/> otherwise</returns>
		public bool GetAxisInformation(int axis, out double positionMin, out double positionMax, out unit unit)
		{
			// The numbering must stay in step with SetPosition and GetPosition.
			switch (axis)
			{
				case 0:
				{
					unit = unit.meter;
					return GetWorkAreaLinearAxis(EnLinearAxis.x_Axis, out positionMin, out positionMax);
				}
				case 1:
				{
					unit = unit.meter;
					return GetWorkAreaLinearAxis(EnLinearAxis.y_Axis, out positionMin, out positionMax);
				}
				case 2:
				{
					unit = unit.meter;
					return GetWorkAreaLinearAxis(EnLinearAxis.z_Axis, out positionMin, out positionMax);
				}
				case 3:
				{
					unit = unit.radiants;
					return GetWorkAreaRotationalAxis(EnRotationalAxis.p_Axis, out positionMin, out positionMax);
				}
				case 4:
				{
					unit = unit.radiants;
					return GetWorkAreaRotationalAxis(EnRotationalAxis.t_Axis, out positionMin, out positionMax);
				}
				default:
				{
					positionMin = 0.0;
					positionMax = 0.0;
					unit = unit.notSupported;
					return false;
				}
			}
		}
		#endregion public interface

		#region Private Functions

		private static TraceSwitch ts = new TraceSwitch("logTesterCondorIBondTesterCommands", "");

		/// <summary>
		/// Sets the bit newstate when set is true and clears it otherwise, leaving all other bits
		/// unchanged.
		/// </summary>
		WELRORA.Lib.TesterStateFlags SetState(WELRORA.Lib.TesterStateFlags state, WELRORA.Lib.TesterStateFlags newstate, bool set)
		{
			if(set)
			{
				state |= newstate;
			}
			else
			{
				state &=~newstate;
			}

			return state;
		}

		/// <summary>
		/// Initialize in a synchronous manner.
		/// </summary>
		private void InitializationSync()
		{
			Trace.WriteLine(Utils.Timestamp + " InitializationSync");

			// Set again because the synchronous path in Initialize does not set it beforehand.
			TesterStateStruct.Initializing = true;

			try
			{
				// Removed first, so repeated Initialize calls keep a single handler.
				ProgressChanged -= new ProgressChangedEventHandler(TesterCondorIBondTesterCommandsAdapter_ProgressChanged);
				ProgressChanged += new ProgressChangedEventHandler(TesterCondorIBondTesterCommandsAdapter_ProgressChanged);
				base.Initialize();
				InitializeAllBoards(90, 10);
				iHidSelected = iHidCondorControllerBoardJoystickABCD;
				BindTAxis = true;
				StartMonitorTesterThread();

				// Leaves MustBeInitialized unchanged when any step above throws, so moves stay
				// blocked after a failed initialization. base.Initialize reports its failures as
				// errors and returns: without a channel or a head the tester is not initialized.
				TesterStateStruct.MustBeHomed = !CheckHomingStateAxes();
				TesterStateStruct.MustBeInitialized = m_channel == null || iHead == null;
			}
			catch(ExceptionForUI exc)
			{
				AddError(exc.ErrorMsg);
			}
			catch(Exception exc)
			{
				Trace.WriteLine(Utils.DescribeException(exc));
				AddError(exc);
			}

			// Cleared even on failure, so the tester is never left reporting Initializing.
			TesterStateStruct.Initializing = false;
		}

		/// <summary>
		/// Gets the position of a linear axis.
		/// </summary>
		/// <param name="axis">axis of which the position is required</param>
		private double GetPositionLinearAxis(EnLinearAxis axis)
		{
			IAxisLinear ap = GetAxisParameter(axis);
			if(ap != null)
			{
				return ap.PositionLinear;
			}
			return 0.0;
		}

		/// <summary>
		/// Gets the position of a rotational axis.
		/// </summary>
		/// <param name="axis">axis of which the position is required</param>
		private double GetPositionRotationalAxis(EnRotationalAxis axis)
		{
			IAxisRotational ap = GetAxisParameter(axis);
			if(ap != null)
			{
				return ap.PositionRotational;
			}
			return 0.0;
		}

		/// <summary>
		/// Gets the object representing a specific linear axis.
		/// </summary>
		/// <param name="axis">axis of which the object is required</param>
		private IAxisLinear GetAxisParameter(EnLinearAxis axis)
		{
			switch(axis)
			{
				case EnLinearAxis.x_Axis: return iAxisX;
				case EnLinearAxis.y_Axis: return iAxisY;
				case EnLinearAxis.z_Axis: return iAxisZ;
				default: return null;
			}
		}

		/// <summary>
		/// Gets the object representing a specific rotational axis.
		/// </summary>
		/// <param name="axis">axis of which the object is required</param>
		private IAxisRotational GetAxisParameter(EnRotationalAxis axis)
		{
			switch(axis)
			{
				case EnRotationalAxis.p_Axis: return iAxisP;
				case EnRotationalAxis.t_Axis: return iAxisT;
				default: return null;
			}
		}

		/// <summary>
		/// Perform the homing in a synchronous manner (to be used in BeginInvoke context).
		/// </summary>
		private void HomeAllAxesSync()
		{
			try
			{
				base.HomeAllAxes();
			}
			catch(Exception exc)
			{
				Trace.WriteLine(Utils.DescribeException(exc));
			}
		}

		/// <summary>
		/// Sets the position of all axes in a synchronous manner.
		/// </summary>
		/// <param name="xPos">x position</param>
		/// <param name="yPos">y position</param>
		/// <param name="zPos">z position</param>
		/// <param name="pPos">rotation horizontal axis position</param>
		/// <param name="tPos">rotation vertical axis position</param>
		private void SetAllPositionsSync(double xPos, double yPos, double zPos, double pPos, double tPos)
		{
		}

		/// <summary>
		/// Sets the position of all axes in a synchronous manner.
		/// </summary>
		/// <param name="xPos">x position</param>
		/// <param name="yPos">y position</param>
		/// <param name="zPos">z position</param>
		/// <param name="pPos">rotation horizontal axis position</param>
		/// <param name="tPos">rotation vertical axis position</param>
		private void SetAllPositionsSync2(double xPos, double yPos, double zPos, double pPos, double tPos)
		{
			Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SetAllPositionsSync2({0:F1} [µm], {1:F1} [µm], {2:F1} [µm], {3:F2} [º], {4:F2} [º])", xPos * 1e6, yPos * 1e6, zPos * 1e6, radiansToDegree * pPos, radiansToDegree * tPos));

			try
			{
				double
					zPosOld = GetPositionLinearAxis(EnLinearAxis.z_Axis);

				// When Z goes up, X, Y, P and T move first and Z last. When Z goes down or stays,
				// Z moves first. abortRequested is checked before every step.
				if(zPos > zPosOld)
				{
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.x_Axis, xPos);
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.y_Axis, yPos);
					if(abortRequested) return;
					SetPositionRotationalAxis(EnRotationalAxis.p_Axis, pPos);
					if(abortRequested) return;
					SetPositionRotationalAxis(EnRotationalAxis.t_Axis, tPos);
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.z_Axis, zPos);
				}
				else
				{
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.z_Axis, zPos);
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.x_Axis, xPos);
					if(abortRequested) return;
					SetPositionLinearAxis(EnLinearAxis.y_Axis, yPos);
					if(abortRequested) return;
					SetPositionRotationalAxis(EnRotationalAxis.p_Axis, pPos);
					if(abortRequested) return;
					SetPositionRotationalAxis(EnRotationalAxis.t_Axis, tPos);
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(Utils.DescribeException(exc));
			}
		}

		/// <summary>
		/// Sets the position of the xy axes (takes care for requirements of older XYZStages).
		/// </summary>
		/// <param name="xPos">x position</param>
		/// <param name="yPos">y position</param>
		private bool SetPositionsXYAxes(double xPos, double yPos)
		{
			Trace.WriteLine(Utils.Timestamp + " SetPositionsXYAxes");

			WELRORA.TesterCondor.Properties.Settings settings = WELRORA.TesterCondor.Properties.Settings.Default;
			if(settings.useCombinedPositioning)
			{
				// With combined positioning, X and Y are commanded together through the dual
				// stage. If that stage is missing, false is returned and nothing moves.
				return (iDualStageXY != null) && iDualStageXY.SetAbsPositionsLinearAxes(xPos, yPos);
			}
			else
			{
				SetPositionLinearAxis(EnLinearAxis.x_Axis, xPos);
				if(abortRequested)
				{
					return false;
				}
				SetPositionLinearAxis(EnLinearAxis.y_Axis, yPos);
				return true;
			}
		}

		/// <summary>
		/// Sets the position of the zp axes (takes care for requirements of older XYZStages).
		/// </summary>
		/// <param name="zPos">z position</param>
		/// <param name="pPos">rotation horizontal axis position</param>
		private bool SetPositionsZPAxes(double zPos, double pPos)
		{
			Trace.WriteLine(Utils.Timestamp + " SetPositionsZPAxes");

			SetPositionLinearAxis(EnLinearAxis.z_Axis, zPos);
			if(abortRequested)
			{
				return false;
			}
			SetPositionRotationalAxis(EnRotationalAxis.p_Axis, pPos);
			return true;
		}

		/// <summary>
		/// Sets the position of a linear axis.
		/// </summary>
		/// <param name="axis">axis the position of which is required</param>
		/// <param name="pos">position</param>
		private bool SetPositionLinearAxis(EnLinearAxis axis, double pos)
		{
			if(ts.TraceVerbose)
			{
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SetPositionLinearAxis({0}, {1:F1} [µm])", axis.ToString(), 1e6 * pos));
			}

			IAxisLinear ap = GetAxisParameter(axis);
			if(ap != null)
			{
				// A missing axis returns false, and the caller is not told whether the move itself
				// succeeded.
				ap.SetAbsPositionLinear(pos);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sets the position of a rotational axis.
		/// </summary>
		/// <param name="axis">axis the position of which is required</param>
		/// <param name="pos">position</param>
		private bool SetPositionRotationalAxis(EnRotationalAxis axis, double pos)
		{
			if(ts.TraceVerbose)
			{
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SetPositionRotationalAxis({0}, {1:F2} [º])", axis.ToString(), radiansToDegree * pos));
			}

			IAxisRotational ap = GetAxisParameter(axis);
			if(ap != null)
			{
				ap.SetAbsPositionRotational(pos);
				return true;
			}
			return false;
		}
		/// <summary>
		/// starts the method corresponding to the indicated index in synchronous mode
		/// </summary>
		private void StartTestingSync(BaseMethod method)
		{
			Trace.WriteLine(Utils.Timestamp + " StartTestingSync");

			TesterStateStruct.Testing = true;

			try
			{
				if(method != null)
				{
					// The previous measurement is replaced before Exec; if Exec or the writing
					// throws, it is dropped, so RetrieveMeasurementResults returns false.
					measurement = method.GetMeasurement();

					IBaseMeasurementUnit mu = null;
					if(iHead != null)
					{
						mu = iHead.CurrentlyLoadedMeasurementUnit;
					}

					method.Exec(this, mu, measurement);

					if(measurement != null)
					{
						// Written only after Exec returns normally.
						Directory.CreateDirectory(this.configDirMeasurementData);
						measurement.Write(this.configDirMeasurementData);
					}
				}
				else
				{
					Trace.WriteLine(" no method?");
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(Utils.DescribeException(exc));
				AddError(exc);
				measurement = null;
			}

			// Cleared after success or failure, so the tester never stays in Testing after this
			// method.
			TesterStateStruct.Testing = false;

		}
		#endregion Private Functions

		private void SetTextualState(string textualState)
		{
			Trace.WriteLine(textualState);

			lock(syncObjectTextualState)
			{
				this.textualState = textualState;
			}
		}

		private void TesterCondorIBondTesterCommandsAdapter_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if(e != null)
			{
				// Progress without a string payload sets the text to null.
				SetTextualState(e.UserState as string);
			}
		}

		/// <summary>
		/// Empty class used only as a private lock object.
		/// </summary>
		internal class LockClass
		{
		}
	}
}
