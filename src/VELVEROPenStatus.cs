/*
 * Enum listing the pen states: paired, connected, absent, or low battery.
 */
using MiviTia.Helper;

namespace MiviTia
{
    public enum VELVEROPenStatus { Paired, Connected,NotExist,Connected_Low_Battery }
}
