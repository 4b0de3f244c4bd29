using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    //  what an sdk device reaches of the extension that owns it (the entity the host sees)

    public interface ICPLLCOwner
    {
        string Program { get; }

        CPLLCSettings Settings { get; }

        DataDrivenConfigurationController ConfigurationController { get; set; }

        IDictionary<string, Action<string>> Commands { get; }

        IDictionary<string, string> State { get; }

        void raise(string name);
    }

    //  how the extension presents its device

    public class CPLLCSettings
    {
        public bool isTesting;
        public string ui;
        public bool isDevice;
        public string coverType;
        public string textOpen = "off";
        public string textClose = "on";
        public string[] labels;

        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public string defAuto;
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
    }
}
