/*
 * Holds an operating system name, version and other description as three plain public strings.
 */
namespace dradaria.agent.module.asset {
    using dradaria.agent.framework;
    using dradaria.agent.framework.util;

    internal class AppleMACInfo {
        public string osName;
        public string version;
        public string otherDesc;
    }
}
