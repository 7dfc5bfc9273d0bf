using System;
using System.Collections.Generic;

namespace WELRORA.Lib
{
    /// <summary>
    /// The error list of a tester: errors in the order they were added. Safe to use from several
    /// threads.
    /// </summary>
    public class ErrorMsgContainer
    {
        private readonly List<ErrorMsgExtended> errors = new List<ErrorMsgExtended>();

        /// <summary>
        /// Ids of the report-only-once errors already added; kept across Clear, so such an error
        /// does not come back after the list was cleared.
        /// </summary>
        private readonly HashSet<Guid> reportedOnceIds = new HashSet<Guid>();

        public int ErrorCount
        {
            get
            {
                lock (errors)
                {
                    return errors.Count;
                }
            }
        }

        /// <summary>
        /// Appends the error; an error marked ReportOnlyOnce is dropped when one with the same id
        /// was added before.
        /// </summary>
        public void AddErrorMsg(ErrorMsgExtended errorMsg)
        {
            if (errorMsg == null)
                throw new ArgumentNullException("errorMsg");

            lock (errors)
            {
                if (errorMsg.ReportOnlyOnce && !reportedOnceIds.Add(errorMsg.ReportOnlyOnceId))
                    return;
                errors.Add(errorMsg);
            }
        }

        public ErrorMsgExtended GetErrorMsg(int index)
        {
            lock (errors)
            {
                return errors[index];
            }
        }

        public void Clear()
        {
            lock (errors)
            {
                errors.Clear();
            }
        }
    }
}
