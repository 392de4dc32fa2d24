using System;

namespace Dalvavia.Ldap
{
    /**
    * Class to measure time.
    */
    public class cp {
        public DateTime m_cp;

        /**
        * @brief - Creates a Time measurement.
        * @return - Returns a new Time measurement with the current system time.
        */
        public cp() {
            // Local time, so a span across a clock change includes the shift.
            m_cp = DateTime.Now;
        }
    } //class
}
