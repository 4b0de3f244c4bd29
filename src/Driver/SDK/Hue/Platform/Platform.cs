/*
 * Drives Hue bridges as a platform. It declares the configuration fields, runs link passes against
 * the entered bridge IP addresses, stores the key a bridge returns, and turns each reported bridge
 * device into a paired extension. The Hue client calls back into this class for errors, invalid
 * IPs, new devices, updates and keys. A link pass holds _answergate and marks _asking under
 * _eventgate, so device additions during it do not call onEnd. On failure a pass reports the
 * problem and schedules a repeat pass. _disposed is checked on both paths so work stops after
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform.Interfaces;
using System.Collections.Concurrent;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Hue.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Guards _asking and serializes device additions against the end of a link pass.
        /// </summary>
        private readonly object _eventgate = new object();

        //  COMM...

        static SOLNOTECBaseDevice settings = new SOLNOTECBaseDevice() { Name = "Hue Bridge", URL = "http://192.168.1.2:23/" };

        /// <summary>
        /// Created in handleHue and disposed in Dispose; each of its callbacks is wired to this
        /// class.
        /// </summary>
        SOLNOTECHue hue;

        //  answering...

        private readonly object _answergate = new object();

        /// <summary>
        /// True while a link pass is inside hue.Link; answerAdd then leaves onEnd to the pass.
        /// </summary>
        private bool _asking;
        /// <summary>
        /// Thread of a link pass started from SIMPL, or 0 otherwise; invalidIP compares against it.
        /// </summary>
        private int _askingThreadID;

        /// <summary>
        /// Volatile so a Dispose on another thread is seen by running link passes and additions.
        /// </summary>
        volatile bool _disposed;

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, settings, typeof(Platform).ToString(), typeof(Platform).Namespace)
        {
            // Configuration is built first, then the Hue client; any exception is reported through
            // onException rather than thrown, so construction still completes.
            try
            {
                handleIO();
                handleHue();
            }
            catch (Exception ex)
            {
                onException($"{GetType()}: exception: ", ex);
            }
        }

        //  dispose

        public override void Dispose()
        {
            onConsole?.Invoke($"{GetType()}: disposing...");
            // Set before disposing the client so that link passes and additions still in progress
            // return at their next check.
            _disposed = true;
            if (hue != null)
            {
                hue.Dispose();
            }
            base.Dispose();
        }

        //  híd beállítása

        protected override void handleDebug()
        {
            onConsole?.Invoke($"{GetType()}: handleDebug:");
            base.handleDebug();
            // hue may be null here if handleIO threw during construction.
            hue?.setConsole(onConsole);
        }

        //  load config...

        void handleIO()
        {
            onConsole?.Invoke($"{GetType()}: handleIO:");
            IO = new CPLLCIO(EX, C);
            if (isTesting)
            {
                IO.onConsole = toConsole;
            }
            IO.onException = new Action<string, Exception>(onException);
            IO.addStep("Steps");
            // The shared static settings device supplies this path, the same device passed to the
            // base constructor.
            IO.addLM(settings.URL);    //  own path
            IO.addString("LinkIP", o: "Link these IP Addresses, separated by ','");
            IO.errorsOn("Some IP Addresses are incorrect: ", "LinkIP");
            // LinkKeys is persisted so a key obtained earlier can be handed to the client on a
            // later link pass.
            IO.addSaved<string>(SDKValueID.LinkKeys);
            IO.addAsLights();
            CPLLCIO.fillIn(IO.Args.Definition.Items);
            // The controller calls back into ApplyConfigurationItems, and IO is given the same
            // controller instance.
            ConfigurationController = new DelegateDataDrivenConfigurationController(IO.Args, new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems), null, null);
            IO.ConfigurationController = ConfigurationController;

        }

        //  híd létrehozása

        void handleHue()
        {
            onConsole?.Invoke($"{GetType()}: handleHue:");
            hue = new SOLNOTECHue();
            hue.onException = new Action<string, Exception>(onException);
            hue.onError = new Action<string>(onError);
            // invalidIP decides whether an invalid-IP report goes to the configuration field or to
            // onError.
            hue.onInvalidIP = new Action(invalidIP);
            hue.onAdd = new Action<SOLNOTECBaseDevice>(answerAdd);
            hue.onUpdate = new Action<SOLNOTECBaseDevice>(onUpdate);
            hue.onKeys = new Action<string>(answerKeys);
            hue.setConsole(onConsole);
        }

        //  alkalmazza a konfigurációt

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{GetType()}: ApplyConfigurationItems: {action} -> {stepId}");
            try
            {
                //  handle erroneous callback for the platform IP Address

                if (stepId == "Platform")
                {
                    // A "Platform" step returns no errors, without base handling or a link pass.
                    return null;
                }

                //  async...

                base.ApplyConfigurationItems(action, stepId, values);

                //  listen...

                if (((action == DataDrivenConfigurationController.ApplyConfigurationAction.RunStep) || (action == DataDrivenConfigurationController.ApplyConfigurationAction.JumpToStep && stepId == "Steps")) && (IO.Lights.Count == 0))     //  only on "run" ("apply") or the final "jump"...
                {
                    // A pass starts only on RunStep or a JumpToStep to "Steps", and only while
                    // IO.Lights is empty; it runs on this thread and is marked as coming from
                    // SIMPL.
                    answerLink(true);
                }
            }
            catch (Exception ex)
            {
                onException($"{GetType()}: ApplyConfigurationItems: ", ex);
            }
            // Errors are gathered here even after an exception above.
            return handleApplyConfigurationItemsReturn();
        }

        //  keresés a hídhoz tartozó eszközökre...

        void answerLink(bool from_SIMPL = false)
        {
            onConsole?.Invoke($"{GetType()}: answerLink: from_SIMPL: {from_SIMPL}");
            try
            {
                // Only one link pass runs at a time, including retries scheduled through
                // linkAgain.
                lock (_answergate)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    //  start...

                    List<string> msgs;

                    lock (_eventgate)
                    {
                        _asking = true;
                    }
                    // Only SIMPL-started passes record their thread; retries store 0, which no
                    // managed thread id equals, so their invalid-IP reports go to onError.
                    _askingThreadID = from_SIMPL ? Thread.CurrentThread.ManagedThreadId : 0;
                    try
                    {
                        //  pass along existing keys...

                        if (!hue.isLinked)
                        {
                            // Saved keys are passed to the client only while it is not linked; a
                            // missing value becomes an empty string.
                            hue.keys = IO.getSaved<string>(SDKValueID.LinkKeys, string.Empty) ?? string.Empty;
                        }

                        var linkIP = IO.getString("LinkIP");
                        // The field is split on commas, semicolons and spaces with empty pieces
                        // dropped and the rest trimmed, so "a, b;c" yields a, b and c.
                        var ips = linkIP.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                        hue.Link(ips);
                    }
                    finally
                    {
                        // The markers are cleared and onEnd runs even if hue.Link throws, under
                        // _eventgate so this does not interleave with answerAdd.
                        _askingThreadID = 0;
                        lock (_eventgate)
                        {
                            _asking = false;
                            onEnd();
                        }
                    }

                    // Dispose may have run while hue.Link was working.
                    if (_disposed)
                    {
                        return;
                    }

                    //  check the results...

                    List<HueBridge> bridges = hue.Bridges;
                    List<HueBridge> unsigned = hue.Unsigned;
                    List<string> silent = hue.Silent;

                    msgs = new List<string>();
                    // Messages build up in order: unreachable addresses, then either no bridge at
                    // all or bridges that still await the sync button press.
                    if (silent.Count > 0)
                    {
                        msgs.Add($"Invalid IP Address(es): {string.Join(", ", silent)}");
                    }
                    if (bridges.Count == 0)
                    {
                        msgs.Add($"No bridge was found.");
                    }
                    else if (unsigned.Count > 0)
                    {
                        msgs.Add($"Please press the sync button on the bridge: {hue.pressText(unsigned)}");
                    }

                    // All messages are joined with a space; none means the pass succeeded.
                    string msg = (msgs.Count == 0) ? null : string.Join(" ", msgs);

                    if (msg == null)
                    {
                        // Success ends the pass without scheduling another.
                        linkDone();
                        return;
                    }

                    if (from_SIMPL)
                    {
                        // A SIMPL-started pass attaches the message to the LinkIP field and a
                        // retry reports it through onError; in both cases linkAgain then schedules
                        // answerAgain, a new pass with from_SIMPL false.
                        noAnswer("LinkIP", msg);
                    }
                    else
                    {
                        onError($"Communication to the Hue Bridge has failed, please check the Bridge IP Address: {msg}");
                    }

                    //  new pass after the long break...

                    linkAgain(() => answerAgain());
                }
            }
            catch (Exception ex)
            {
                onException($"{GetType()}: answerLink: ", ex);
            }
        }

        //  ...érvénytelen IP

        void invalidIP()
        {
            var tid = Thread.CurrentThread.ManagedThreadId;
            onConsole?.Invoke($"{GetType()}: invalidIP: CurrentThread: {tid}, _askingThreadID: {_askingThreadID}");
            // A matching thread means the report came synchronously from a SIMPL-started hue.Link
            // call, so it goes to invalidIPAddress; any other report goes to onError.
            if (tid == _askingThreadID)
            {
                invalidIPAddress();
            }
            else
            {
                onError($"{GetType()}: invalidIP: the Hue Bridge has no valid IP address.");
            }
        }

        void answerAgain()
        {
            onConsole?.Invoke($"{GetType()}: answerAgain");
            answerLink();
        }

        //  the API Key have been generated for the Hue Bridge...

        void answerKeys(string key)
        {
            onConsole?.Invoke($"{GetType()}: answerKeys: ");
            try
            {
                // A null key is stored as an empty string through the configuration controller.
                IO.storeSaved(SDKValueID.LinkKeys, key ?? string.Empty, ConfigurationController);
            }
            catch (Exception ex)
            {
                onException($"{GetType()}: answerKeys: ", ex);
            }
        }

        //  eszköz létrehozása

        void answerAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{GetType()}: answerAdd: {device.ID} -> {device.Name}");
            try
            {
                lock (_eventgate)
                {
                    // After Dispose, or when filterPairedDevice returns true, the device is
                    // skipped before any extension is built.
                    if (_disposed || filterPairedDevice(device))
                    {
                        return;
                    }
                    IPlatformExtension extension = null;
                    // Cases are tried in order; a device matching none of them returns without an
                    // extension.
                    switch (device)
                    {
                        case HueLight light:
                            extension = new CPLLCSDKPairedLight(this, light, isTesting);
                            break;
                        case HueScene scene:
                            extension = new CPLLCSDKPairedButton(this, scene, isTesting);
                            break;
                        case HuePlug plug:
                            extension = new CPLLCSDKPairedOutlet(this, plug, isTesting);
                            break;
                        case HueSensor sensor:
                            extension = new CPLLCSDKPairedBinarySensor(this, sensor, isTesting, sensor.TextOn, sensor.TextOff);   //  1 STATE
                            break;
                        case HueButton button:
                            var bp = new CPLLCSDKPairedButton(this, button, isTesting);
                            // The button's press handler triggers the paired extension with the
                            // button's name.
                            button.onPressed = new Action<HueButton>((btn) =>
                            {
                                bp.Trigger(btn.Name);
                            });
                            extension = bp;
                            break;
                    }
                    if (extension == null)
                    {
                        return;
                    }
                    establishPairedDevice(extension, device, extension.UxCategory);
                    // During a link pass onEnd is left to the pass's finally block, so it runs
                    // once per pass.
                    if (!_asking)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                onException($"{GetType()}: answerAdd: ", ex);
            }
        }
    }
}
