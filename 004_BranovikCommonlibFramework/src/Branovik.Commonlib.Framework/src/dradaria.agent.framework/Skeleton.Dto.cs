// TEMPORARY skeleton owned by the DTO helper: replace with real files, then delete this file.
namespace dradaria.agent.framework {
 public class DTORequest { public int TaskID; public DTO_Request_Schedule[] Schedules; public int ActualScanInterval; public System.DateTime NextUTCScanTime; } public class DTOResponse {} public abstract class NBaseModule {}
}
