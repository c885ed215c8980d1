// TEMPORARY skeleton owned by the DTO helper: replace with real files, then delete this file.
namespace dradaria.agent.framework {
 public class DTORequest {} public class DTOResponse {} public abstract class NBaseModule {}
}
