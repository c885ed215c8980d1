/*
 * Empty base class for the per-case data that a component creates, fills and runs.
 */
namespace dradaria.agent.test
{
public class TestFrameworkData {
    }
}
