namespace Dalvavia.Ldap
{
	/*
	 * Class to calculate time between checkpoints or within a same block.
	 */
	public class ts {

		/**
		 * Calculates time within a block.
		 * @param[in] checkPoint - Checkpoint to calculate against the current time.
		 */
		public ts(cp checkPoint) {
			cp now = new cp();
			// Ticks are 100 ns, so 15,000,000 ticks logs as 1500 ms.
			System.TimeSpan ts = new System.TimeSpan(now.m_cp.Ticks - checkPoint.m_cp.Ticks);

			ldapDebug.Write(ldapDebugLevel.gw_sdk_trace, string.Format("[$gw_time_span|{0}]", ts.TotalMilliseconds));
		}

		/**
		 * Calculates time betewen two checkpoints.
		 * @param[in] checkPoint1 - First Checkpoint.
		 * @param[in] checkPoint2 - Second Checkpoint.
		 */
		public ts(cp checkPoint1, cp checkPoint2) {
			// Negative when checkPoint2 is earlier than checkPoint1.
			System.TimeSpan ts = new System.TimeSpan(checkPoint2.m_cp.Ticks - checkPoint1.m_cp.Ticks);

			ldapDebug.Write(ldapDebugLevel.gw_sdk_trace, string.Format("[$gw_time_span|{0}]", ts.TotalMilliseconds));
		}
	} //class
}
