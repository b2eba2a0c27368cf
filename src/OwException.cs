/*
 * Carries a status plus host, sensor and firmware error codes alongside the message, so a catch
 * block can read each one; all four are set at construction and exposed read-only.
 */
using System;

namespace OWLIFT
{
    public class OwException : Exception
    {
        OwStatus m_st;
        OwHostErrorCode m_he;
        OwSensorErrorCode m_se;
        OwFirmwareErrorCode m_fe;

        public OwException(OwStatus st, string msg, OwHostErrorCode he, OwSensorErrorCode se, OwFirmwareErrorCode fe)
            : base(msg)
        {
            m_st = st;
            m_he = he;
            m_se = se;
            m_fe = fe;
        }

        public OwStatus Status { get { return m_st; } }
        public OwHostErrorCode HostErrorCode { get { return m_he; } }
        public OwSensorErrorCode SensorErrorCode { get { return m_se; } }
        public OwFirmwareErrorCode FirmwareErrorCode { get { return m_fe; } }
    }
}
