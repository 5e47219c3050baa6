/*
 * Enum of four update outcomes: Unavailable, UpToDate, Available, Rejected.
 */
namespace ForeverLauncher
{
public enum UpdateState{Unavailable,UpToDate,Available,Rejected}


}
