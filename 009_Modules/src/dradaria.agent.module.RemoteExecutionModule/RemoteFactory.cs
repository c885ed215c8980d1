/*
 * Abstract factory for remote execution tasks: each concrete subclass overrides Create to return a
 * new instance of one RemoteExecutionBase subtype. Callers hold a RemoteFactory reference and need
 * not know the concrete task type. No factory has fields, so a factory instance can be reused for
 * any number of Create calls. The public factories can be used from other assemblies; the internal
 * ones only within this one.
 */
using dradaria.agent.framework;
using dradaria.agent.module.RemoteExecutionModule.Automation;
using dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /**
	 * abstract factory for all different kinds of RemoteExecutionTask
	 */
    public abstract class RemoteFactory
    {
        /// <summary>
        /// Each override creates a new task object on every call and never returns a shared
        /// instance.
        /// </summary>
        public abstract RemoteExecutionBase Create();
    }

    /**
	 * The factory for instantiate RemoteExecutionTask
	 */
    public class RemoteExcutionTaskFactory : RemoteFactory
    {
        /// <summary>
        /// Note the class name is spelled "Excution", and callers must use that exact spelling.
        /// </summary>
        public override RemoteExecutionBase Create()
        {
            return new RemoteExecutionTask();
            
        }
    }

    /**
	 * The factory for instantiate BackupManagerTask
	 */
    public class BackupManagerFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            // The task type is fully qualified because the D2DManagementTask namespace is not
            // among this file's using directives.
            return new dradaria.agent.module.RemoteExecutionModule.D2DManagementTask.RunBackupTask();
        }
    }

    public class ExportLastRecoveryPointFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            // Same fully qualified D2DManagementTask namespace as the backup factory above.
            return new dradaria.agent.module.RemoteExecutionModule.D2DManagementTask.ExportLastRecoveryPointTask();
        }
    }

    public class RCConnectUnattendedFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCConnectUnattendedTask();

        }
    }

    public class RCDisconnectUnattendedFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCDisconnectUnattendedTask();

        }
    }

    /// <summary>
    /// Internal, so code outside this assembly cannot create this task through the factory.
    /// </summary>
    internal class RCInstScriptLogicFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCInstScriptLogicTask();
        }
    }

    internal class RCUnInstScriptLogicFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCUnInstScriptLogicTask();
        }
    }

    internal class PowerControlFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new PowerControlTask();

        }
    }

    internal class SystemDefenseFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            // Returns CircuitBreaker, a type whose name differs from the factory's name.
            return new CircuitBreaker();

        }
    }

    public class RCConnectGenericFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCConnectGenericTask();

        }
    }

    public class RCDisconnectGenericFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new RCDisconnectGenericTask();

        }
    }

    internal class FileTransferFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new FileTransferTask();

        }
    }

    internal class AutomationManagerTaskFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new AutomationManagerTask();
        }
    }

    internal class ScriptableAMTPowerControlFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            // ScriptableAMTPowerControlTask resolves through the ScriptableAMTPowerControl using
            // directive at the top of the file.
            return new ScriptableAMTPowerControlTask();
        }
    }

    internal class AMTWirelessManagementFactory : RemoteFactory
    {
        public override RemoteExecutionBase Create()
        {
            return new AMTWirelessManagementTask();
        }
    }
}
