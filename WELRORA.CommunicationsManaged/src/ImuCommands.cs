namespace WELRORA.ImuConstants
{
    /// <summary>
    /// The commands of the impact measurement unit's controller. The value is byte 0 of every USB
    /// packet sent to the unit; the values 0xF0 and up belong to <see cref="UsbDeviceConstants.UsbDeviceCommands"/>.
    /// Parameters follow big-endian; <see cref="CommunicationsManaged.GenericUsbUtils.CommandExpectsAnswer"/>
    /// says which commands are answered.
    /// </summary>
    public enum ImuCommands : byte
    {
        // state and housekeeping
        /// <summary>Reply: the 24-bit <see cref="ImuStatusFlags"/>, 3 bytes big-endian.</summary>
        PASSTHRU_READ_STATUS = 0x01,
        /// <summary>Reply: 1 byte of <see cref="ImuMeasurementStatus"/>.</summary>
        PASSTHRU_READ_MEA_STATUS = 0x02,
        /// <summary>[cmd, <see cref="ImuCommandsStopClearFlags"/>]: stops and clears what the flag names.</summary>
        PASSTHRU_CLEAR_PARAMETERS = 0x03,
        /// <summary>Clears <see cref="ImuStatusFlags.STATUS_FT_POWER_ON"/> once the unit has been homed.</summary>
        PASSTHRU_FT_POWER_ON_CLEAR = 0x04,
        /// <summary>Clears <see cref="ImuStatusFlags.STATUS_FLT_HLTCH"/>.</summary>
        PASSTHRU_CLEAR_HOME_LATCH = 0x05,
        /// <summary>Restarts the controller in its boot loader.</summary>
        PASSTHRU_UPDATE_FIRMWARE = 0x06,
        /// <summary>[cmd, <see cref="DebugOutType"/>] (firmware 12 and up): reply is one PID debug record.</summary>
        PASSTHRU_DEBUG_OUTPUT = 0x07,

        // actuators and set points
        /// <summary>[cmd, 0|1]</summary>
        PASSTHRU_PENDLE_MOTOR_ONOFF = 0x10,
        /// <summary>[cmd, 0|1]</summary>
        PASSTHRU_SPRING_MOTOR_ONOFF = 0x11,
        /// <summary>[cmd, 0|1]</summary>
        PASSTHRU_CLUTCH_ON_OFF = 0x12,
        /// <summary>[cmd, 0|1]</summary>
        PASSTHRU_BRAKE_ON_OFF = 0x13,
        /// <summary>[cmd, int16]: target position of the pendulum [pulses].</summary>
        PASSTHRU_PENDLE_POSITION = 0x14,
        /// <summary>[cmd, int16]: position at which sampling starts [pulses].</summary>
        PASSTHRU_PENDLE_TRIGGER_POSITION = 0x15,
        /// <summary>[cmd, int16]: position at which the brake is applied [pulses].</summary>
        PASSTHRU_PENDLE_BRAKE_POSITION = 0x16,
        /// <summary>[cmd, int16]: upper adjustment limit of the position encoder [counts].</summary>
        PASSTHRU_PENDLE_POS_MARGIN_HIGH = 0x17,
        /// <summary>[cmd, int16]: lower adjustment limit of the position encoder [counts].</summary>
        PASSTHRU_PENDLE_POS_MARGIN_LOW = 0x18,
        /// <summary>[cmd, int16]: spring force set point [AD counts].</summary>
        PASSTHRU_SPRING_SPACE = 0x19,

        // controller gains: [cmd, int16], gain × 1000
        PASSTHRU_MOTOR_PID_GAIN_PENDLE_P = 0x20,
        PASSTHRU_MOTOR_PID_GAIN_PENDLE_I = 0x21,
        PASSTHRU_MOTOR_PID_GAIN_PENDLE_D = 0x22,
        PASSTHRU_MOTOR_PID_GAIN_SPRING_P = 0x23,
        PASSTHRU_MOTOR_PID_GAIN_SPRING_I = 0x24,
        PASSTHRU_MOTOR_PID_GAIN_SPRING_D = 0x25,

        // offset potentiometer of the spring force sensor
        PASSTHRU_TUNE_POTMETER_SPRING_RESET = 0x28,
        PASSTHRU_TUNE_POTMETER_SPRING_UP = 0x29,
        PASSTHRU_TUNE_POTMETER_SPRING_DOWN = 0x2A,
        /// <summary>[cmd, value]</summary>
        PASSTHRU_TUNE_POTMETER_SPRING_SET = 0x2B,

        // sampling
        /// <summary>[cmd, int16]: divider of the 20 MHz base clock for position sampling.</summary>
        PASSTHRU_READ_DT = 0x30,
        /// <summary>[cmd, byte]: subsampling.</summary>
        PASSTHRU_READ_SUBSAMP = 0x31,
        /// <summary>Arms sampling: it starts when the pendulum reaches the trigger position.</summary>
        PASSTHRU_READ_FIRST_SAMPLE = 0x32,
        /// <summary>Latches the current coarse, sine, cosine and force values.</summary>
        PASSTHRU_READ_NEW_SAMPLE = 0x33,
        /// <summary>Reply: int16, coarse pulse count.</summary>
        PASSTHRU_READ_POSITION_COARSE = 0x34,
        /// <summary>Reply: int16, encoder sine.</summary>
        PASSTHRU_READ_SIN = 0x35,
        /// <summary>Reply: int16, encoder cosine.</summary>
        PASSTHRU_READ_COS = 0x36,
        /// <summary>Reply: int16, impact force [AD counts].</summary>
        PASSTHRU_READ_MPB_FORCE_VALUE = 0x37,
        /// <summary>Reply: int16, spring force [AD counts].</summary>
        PASSTHRU_READ_SENSOR_SPRING = 0x38,
        /// <summary>Reply: int16, next coarse value of the sample buffer.</summary>
        PASSTHRU_READ_POS_SAMPLE_COARSE = 0x39,
        /// <summary>Reply: int16, next sine value of the sample buffer.</summary>
        PASSTHRU_READ_POS_SAMPLE_SIN = 0x3A,
        /// <summary>Reply: int16, next cosine value of the sample buffer.</summary>
        PASSTHRU_READ_POS_SAMPLE_COS = 0x3B,
        /// <summary>Reply: int16, next value of the force sample buffer.</summary>
        PASSTHRU_READ_ISA_FORCE_SAMPLE = 0x3C,
        /// <summary>Reply: uint16, number of position samples taken.</summary>
        PASSTHRU_READ_AF_LEVEL = 0x3D,
        /// <summary>Reply: the next 32 coarse values, int16 big-endian.</summary>
        PASSTHRU_READ_N_SAMPLES = 0x3E,
        /// <summary>Reply: the next 32 sine values, int16 big-endian.</summary>
        PASSTHRU_READ_N_SAMPLES_PLUS = 0x3F,
        /// <summary>Reply: the next 32 cosine values, int16 big-endian.</summary>
        PASSTHRU_READ_N_SAMPLES_COS = 0x40,
        /// <summary>Reply: the next 32 force values, int16 big-endian.</summary>
        PASSTHRU_READ_N_SAMPLES_MPB = 0x41,

        // EEPROM of the tool on position 0 (impact pendulum) and 1 (fatigue pendulum)
        /// <summary>Reply: 1 byte, non-zero when a tool is mounted.</summary>
        PASSTHRU_XPB_STATUS = 0x50,
        /// <summary>[cmd, address (2), n (2)]; reply: n ≤ 64 bytes.</summary>
        PASSTHRU_XPB_READ = 0x51,
        /// <summary>[cmd, address (2), n (2), n ≤ 59 bytes].</summary>
        PASSTHRU_XPB_WRITE = 0x52,
        PASSTHRU_XPB_STATUS_1 = 0x58,
        PASSTHRU_XPB_READ_1 = 0x59,
        PASSTHRU_XPB_WRITE_1 = 0x5A,
    }
}
