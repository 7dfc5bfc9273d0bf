/*
 * Decides which commands of the impact measurement unit are followed by a reply packet. All listed
 * commands are passthrough reads, status queries, debug output or XPB reads and return true. Every
 * other value of ImuCommands returns false through the default branch.
 */
using WELRORA.ImuConstants;

namespace WELRORA.CommunicationsManaged
{
    /// <summary>
    /// Protocol facts shared by the host and the devices.
    /// </summary>
    public static class GenericUsbUtils
    {
        /// <summary>
        /// True for the commands the impact measurement unit answers with a reply packet.
        /// </summary>
        public static bool CommandExpectsAnswer(ImuCommands cmd)
        {
            switch (cmd)
            {
                case ImuCommands.PASSTHRU_READ_STATUS:
                case ImuCommands.PASSTHRU_READ_MEA_STATUS:
                case ImuCommands.PASSTHRU_DEBUG_OUTPUT:
                case ImuCommands.PASSTHRU_READ_POSITION_COARSE:
                case ImuCommands.PASSTHRU_READ_SIN:
                case ImuCommands.PASSTHRU_READ_COS:
                case ImuCommands.PASSTHRU_READ_MPB_FORCE_VALUE:
                case ImuCommands.PASSTHRU_READ_SENSOR_SPRING:
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COARSE:
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_SIN:
                case ImuCommands.PASSTHRU_READ_POS_SAMPLE_COS:
                case ImuCommands.PASSTHRU_READ_ISA_FORCE_SAMPLE:
                case ImuCommands.PASSTHRU_READ_AF_LEVEL:
                case ImuCommands.PASSTHRU_READ_N_SAMPLES:
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_PLUS:
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_COS:
                case ImuCommands.PASSTHRU_READ_N_SAMPLES_MPB:
                case ImuCommands.PASSTHRU_XPB_STATUS:
                case ImuCommands.PASSTHRU_XPB_STATUS_1:
                case ImuCommands.PASSTHRU_XPB_READ:
                case ImuCommands.PASSTHRU_XPB_READ_1:
                    return true;
                // This includes any value not listed, so a command that does answer counts as
                // answered only once it is added to the cases above.
                default:
                    return false;
            }
        }
    }
}
