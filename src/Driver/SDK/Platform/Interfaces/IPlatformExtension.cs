using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    //  a paired device as the host sees it: its configuration, commands, state and events

    public interface IPlatformExtension : IDisposable
    {
        string ID { get; }

        string Name { get; }

        Definitions.DeviceUxCategory UxCategory { get; }

        DataDrivenConfigurationController ConfigurationController { get; }

        IDictionary<string, Action<string>> Commands { get; }

        IDictionary<string, string> State { get; }

        Action<IPlatformExtension, string> onEvent { get; set; }
    }
}
