using DomainLogic.DesignCommands.Properties;
using Prism.Events;

namespace UICore.Events
{
    /// <summary>The running command's properties, for the command property panel.</summary>
    public class CommandPropertiesEvent : PubSubEvent<BaseCmdProperties> { }

    /// <summary>The user edited the command's properties in the panel.</summary>
    public class CommandPropertiesEditedEvent : PubSubEvent<BaseCmdProperties> { }

    /// <summary>The command changed its own properties.</summary>
    public class CommandPropertiesUpdatedEvent : PubSubEvent<BaseCmdProperties> { }

    /// <summary>The configurator's properties while the symbol designer is in configurator mode; null when it leaves it.</summary>
    public class ConfiguratorModeEvent : PubSubEvent<ConfigureLuminaireProps> { }
}
