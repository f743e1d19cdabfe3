/*
 * Plain value struct pairing a process id with that process's start time as a FILETIME; both
 * fields are readonly.
 */
using System.Runtime.InteropServices.ComTypes;

namespace ZenveVia.Common.Tools;

internal struct RmUniqueProcess
{
    public readonly int         dwProcessId;
    public readonly FILETIME    ProcessStartTime;
}
