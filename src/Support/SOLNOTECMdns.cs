using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

using Makaretu.Dns;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Browses for services over multicast DNS (Makaretu.Dns.Multicast), on the loopback interface only.
    /// </summary>
    public class SOLNOTECMdns : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Asks for the instances of pService (e.g. "_hue._tcp"), listens pSeconds, and returns every instance
        /// whose SRV, TXT and A records came along with an address.
        /// </summary>
        public List<SOLNOTECMdnsService> Browse(string pService, int pSeconds)
        {
            onConsole?.Invoke($"{GetType()}: Browse: {pService} for {pSeconds} s");

            List<ResourceRecord> records = new List<ResourceRecord>();
            List<SOLNOTECMdnsService> found = new List<SOLNOTECMdnsService>();

            try
            {
                //The package hands the filter its own list, which leaves the loopback out whenever another
                //interface is up, so the filter takes the loopback interfaces from the system itself.
                using (MulticastService mdns = new MulticastService(nics => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)) { UseIpv6 = false })
                using (ServiceDiscovery discovery = new ServiceDiscovery(mdns))
                {
                    mdns.AnswerReceived += (sender, e) =>
                    {
                        lock (records)
                        {
                            records.AddRange(e.Message.Answers);
                            records.AddRange(e.Message.AdditionalRecords);
                        }
                    };

                    mdns.Start();
                    discovery.QueryServiceInstances(pService);
                    Thread.Sleep(pSeconds * 1000);
                }

                lock (records)
                {
                    DomainName serviceName = DomainName.Join(new DomainName(pService), new DomainName("local"));

                    foreach (DomainName instance in records.OfType<PTRRecord>().Where(r => r.Name == serviceName).Select(r => r.DomainName).Distinct())
                    {
                        SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                        ARecord a = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target);
                        if (a == null)
                        {
                            onConsole?.Invoke($"{GetType()}: Browse: {instance} has no address");
                            continue;
                        }

                        SOLNOTECMdnsService service = new SOLNOTECMdnsService { Name = instance.Labels[0], Address = a.Address.ToString(), Port = srv.Port };

                        foreach (string pair in records.OfType<TXTRecord>().Where(r => r.Name == instance).SelectMany(r => r.Strings))
                        {
                            int eq = pair.IndexOf('=');
                            service.Txt[(eq < 0 ? pair : pair.Substring(0, eq)).ToLowerInvariant()] = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                        }

                        onConsole?.Invoke($"{GetType()}: Browse: found {service}");
                        found.Add(service);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{GetType()}: Browse: ", ex);
            }

            return found;
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{GetType()}: Dispose");
        }
    }
}
