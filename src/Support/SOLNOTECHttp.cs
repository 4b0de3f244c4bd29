using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A synchronous HTTP(S) client for one peer, and that peer's server-sent event stream.
    /// Unsecured, it accepts the peer's certificate as it is (a Hue bridge's is self-signed).
    /// After each call Outcome, Status, NoAnswerReason and Answered say how it went.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private const int cReopenMs = 1500;         //Pause before the event stream is opened again.

        private readonly bool secure;               //Whether the peer's certificate is checked.
        private readonly bool hue;                  //Whether the peer is a Hue bridge.
        private HttpClient client;
        private int timeout = 5;                    //Seconds, from Link.
        private string contentType = "application/json";
        private CancellationTokenSource streamStop; //The wanted stream; cancelled when it is closed.
        private CancellationTokenSource connected;  //The stream that is connected now, if any.

        public SOLNOTECHttp(bool pSecure, bool pHue)
        {
            secure = pSecure;
            hue = pHue;
            Outcome = HttpOutcome.NoAnswer;
            NoAnswerReason = "not sent";
        }

        /// <summary>
        /// What became of the latest request.
        /// </summary>
        public HttpOutcome Outcome { get; private set; }

        /// <summary>
        /// The HTTP status of the latest request, 0 when it got no answer.
        /// </summary>
        public int Status { get; private set; }

        /// <summary>
        /// Why the latest request got no answer; empty when it got one.
        /// </summary>
        public string NoAnswerReason { get; private set; }

        /// <summary>
        /// Whether the latest request got an answer, whatever its status.
        /// </summary>
        public bool Answered
        {
            get { return Outcome != HttpOutcome.NoAnswer; }
        }

        /// <summary>
        /// True while the event stream is wanted and connected.
        /// </summary>
        public bool isStreaming
        {
            get
            {
                CancellationTokenSource stop = streamStop;
                return stop != null && !stop.IsCancellationRequested && Volatile.Read(ref connected) == stop;
            }
        }

        /// <summary>
        /// Points the client at pBase (e.g. https://1.2.3.4:443), with a timeout in seconds for every request
        /// and the content type of the bodies sent.
        /// </summary>
        public void Link(string pBase, int pTimeoutSeconds, string pContentType)
        {
            onConsole?.Invoke($"{GetType()}: Link: {pBase} ({(secure ? "secure" : "unsecured")}{(hue ? ", Hue bridge" : "")})");

            SocketsHttpHandler handler = new SocketsHttpHandler();
            if (!secure)
            {
                handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            client?.Dispose();
            client = new HttpClient(handler) { BaseAddress = new Uri(pBase), Timeout = Timeout.InfiniteTimeSpan };
            timeout = pTimeoutSeconds;
            contentType = pContentType;
        }

        /// <summary>
        /// Adds a header sent with every request.
        /// </summary>
        public void AddDefaultHeader(string pName, string pValue)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(pName, pValue);
        }

        /// <summary>
        /// GETs pPath and returns the body (also for an error status; empty when there is no answer).
        /// pTimeout is in seconds; the larger of it and Link's timeout is used, so a slow answer is not cut.
        /// </summary>
        public string getString(string pPath, int pTimeout)
        {
            return send(HttpMethod.Get, pPath, null, null, null, Math.Max(pTimeout, timeout));
        }

        /// <summary>
        /// PUTs pBody to pPath with the extra headers pHeaders (may be null), and returns the body of the answer.
        /// pContentType null means Link's.
        /// </summary>
        public string putString(string pPath, string pBody, Dictionary<string, string> pHeaders, string pContentType)
        {
            return send(HttpMethod.Put, pPath, pBody, pHeaders, pContentType, timeout);
        }

        /// <summary>
        /// POSTs pBody to pPath with the extra headers pHeaders (may be null), and returns the body of the answer.
        /// pContentType null means Link's.
        /// </summary>
        public string postString(string pPath, string pBody, Dictionary<string, string> pHeaders, string pContentType)
        {
            return send(HttpMethod.Post, pPath, pBody, pHeaders, pContentType, timeout);
        }

        /// <summary>
        /// Opens the server-sent event stream at pPath. True when the server answered 2xx; false otherwise,
        /// with Status, Answered and NoAnswerReason saying why. Once open, a background reader calls
        /// pOnEvent(event name, data, id) per event, and reopens the stream by itself when it ends or breaks,
        /// until closeStream or Dispose. When nothing arrives for pIdleSeconds it calls pOnFreeze(reason) and reopens it.
        /// pLast is the id of the last event already seen (may be null), sent as Last-Event-ID.
        /// </summary>
        public bool openStream(string pPath, Action<string, string, string> pOnEvent, Action<string> pOnFreeze, int pIdleSeconds, string pLast)
        {
            onConsole?.Invoke($"{GetType()}: openStream: {pPath}");

            closeStream();

            CancellationTokenSource stop = new CancellationTokenSource();
            HttpResponseMessage response = connect(pPath, pLast, stop.Token);
            if (response == null)
            {
                return false;
            }

            streamStop = stop;
            connected = stop;

            Thread reader = new Thread(() => read(response, pPath, pOnEvent, pOnFreeze, pIdleSeconds, pLast, stop)) { Name = "SSE " + pPath, IsBackground = true };
            reader.Start();

            return true;
        }

        /// <summary>
        /// Closes the event stream; it is not reopened.
        /// </summary>
        public void closeStream()
        {
            CancellationTokenSource stop = streamStop;
            if (stop == null || stop.IsCancellationRequested)
            {
                return;
            }

            onConsole?.Invoke($"{GetType()}: closeStream");
            stop.Cancel();
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{GetType()}: Dispose");

            closeStream();
            client?.Dispose();
            client = null;
        }

        private static HttpOutcome outcomeOf(int pStatus)
        {
            if (pStatus >= 200 && pStatus < 300)
            {
                return HttpOutcome.Ok;
            }

            if (pStatus == 401 || pStatus == 403)
            {
                return HttpOutcome.Refused;
            }

            if (pStatus == 429 || pStatus == 503)
            {
                return HttpOutcome.Later;
            }

            return HttpOutcome.Failed;
        }

        private void answered(int pStatus)
        {
            Status = pStatus;
            Outcome = outcomeOf(pStatus);
            NoAnswerReason = string.Empty;
        }

        private void noAnswer(string pReason)
        {
            Status = 0;
            Outcome = HttpOutcome.NoAnswer;
            NoAnswerReason = pReason;
        }

        /// <summary>
        /// One request, waiting at most pSeconds for the whole answer.
        /// </summary>
        private string send(HttpMethod pMethod, string pPath, string pBody, Dictionary<string, string> pHeaders, string pContentType, int pSeconds)
        {
            HttpClient http = client;
            if (http == null)
            {
                noAnswer("not linked");
                return string.Empty;
            }

            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(pMethod, pPath))
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(pSeconds)))
                {
                    if (pBody != null)
                    {
                        request.Content = new StringContent(pBody, Encoding.UTF8, pContentType ?? contentType);
                    }

                    if (pHeaders != null)
                    {
                        foreach (KeyValuePair<string, string> header in pHeaders)
                        {
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }

                    using (HttpResponseMessage response = http.Send(request, cts.Token))
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(cts.Token)))
                    {
                        string text = reader.ReadToEnd();
                        answered((int)response.StatusCode);
                        onConsole?.Invoke($"{GetType()}: {pMethod} {pPath}: {Status}");

                        return text;
                    }
                }
            }
            catch (Exception ex)
            {
                failed(ex, $"{pMethod} {pPath}", $"no answer within {pSeconds} s");
            }

            return string.Empty;
        }

        /// <summary>
        /// Asks for the event stream; the response when the server answered 2xx, else null.
        /// </summary>
        private HttpResponseMessage connect(string pPath, string pLast, CancellationToken pStop)
        {
            HttpClient http = client;
            if (http == null)
            {
                noAnswer("not linked");
                return null;
            }

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, pPath);
                request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                if (!string.IsNullOrEmpty(pLast))
                {
                    request.Headers.TryAddWithoutValidation("Last-Event-ID", pLast);
                }

                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(pStop))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(timeout));

                    HttpResponseMessage response = http.Send(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    answered((int)response.StatusCode);
                    onConsole?.Invoke($"{GetType()}: stream {pPath}: {Status}");

                    if (Outcome == HttpOutcome.Ok)
                    {
                        return response;
                    }

                    response.Dispose();
                    return null;
                }
            }
            catch (Exception ex)
            {
                failed(ex, $"stream {pPath}", pStop.IsCancellationRequested ? "closed" : $"no answer within {timeout} s");
            }

            return null;
        }

        /// <summary>
        /// A request that got no answer: pLate is the reason when it was cancelled or timed out.
        /// </summary>
        private void failed(Exception pError, string pWhat, string pLate)
        {
            if (pError is OperationCanceledException)
            {
                noAnswer(pLate);
            }
            else if (pError is ObjectDisposedException)
            {
                noAnswer("closed");
            }
            else
            {
                noAnswer(pError.Message);
                if (!(pError is HttpRequestException))
                {
                    onException?.Invoke($"{GetType()}: {pWhat}: ", pError);
                }
            }

            onConsole?.Invoke($"{GetType()}: {pWhat}: no answer: {NoAnswerReason}");
        }

        /// <summary>
        /// The background reader: parses the stream into events, and reopens it until pStop is cancelled.
        /// </summary>
        private void read(HttpResponseMessage pResponse, string pPath, Action<string, string, string> pOnEvent, Action<string> pOnFreeze, int pIdleSeconds, string pLast, CancellationTokenSource pStop)
        {
            HttpResponseMessage response = pResponse;
            string last = pLast;

            while (!pStop.IsCancellationRequested)
            {
                if (response != null)
                {
                    Interlocked.Exchange(ref connected, pStop);

                    string name = null;
                    string data = null;
                    string reason = "the stream ended";
                    bool frozen = false;

                    using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(pStop.Token))
                    {
                        try
                        {
                            idle.CancelAfter(TimeSpan.FromSeconds(pIdleSeconds));
                            StreamReader reader = new StreamReader(response.Content.ReadAsStream());

                            string line;
                            while ((line = reader.ReadLineAsync(idle.Token).AsTask().GetAwaiter().GetResult()) != null)
                            {
                                idle.CancelAfter(TimeSpan.FromSeconds(pIdleSeconds));

                                if (line.Length == 0)
                                {
                                    if (data != null)
                                    {
                                        dispatch(pOnEvent, name ?? "message", data, last);
                                    }

                                    name = null;
                                    data = null;
                                    continue;
                                }

                                if (line[0] == ':')
                                {
                                    continue;
                                }

                                int colon = line.IndexOf(':');
                                string field = colon < 0 ? line : line.Substring(0, colon);
                                string value = colon < 0 ? string.Empty : line.Substring(colon + 1);
                                if (value.StartsWith(" "))
                                {
                                    value = value.Substring(1);
                                }

                                switch (field)
                                {
                                    case "event": name = value; break;
                                    case "data": data = data == null ? value : data + "\n" + value; break;
                                    case "id": last = value; break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            frozen = idle.IsCancellationRequested && !pStop.IsCancellationRequested;
                            reason = frozen ? $"nothing received for {pIdleSeconds} s" : ex.Message;
                        }
                    }

                    response.Dispose();
                    response = null;
                    Interlocked.CompareExchange(ref connected, null, pStop);

                    if (pStop.IsCancellationRequested)
                    {
                        break;
                    }

                    onConsole?.Invoke($"{GetType()}: stream {pPath}: {reason}; reopening");

                    if (frozen)
                    {
                        try
                        {
                            pOnFreeze?.Invoke(reason);
                        }
                        catch (Exception ex)
                        {
                            onException?.Invoke($"{GetType()}: stream {pPath}: onFreeze: ", ex);
                        }
                    }
                }

                if (pStop.Token.WaitHandle.WaitOne(cReopenMs))
                {
                    break;
                }

                response = connect(pPath, last, pStop.Token);
            }

            response?.Dispose();
            onConsole?.Invoke($"{GetType()}: stream {pPath}: closed");
        }

        private void dispatch(Action<string, string, string> pOnEvent, string pName, string pData, string pId)
        {
            try
            {
                pOnEvent?.Invoke(pName, pData, pId);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{GetType()}: event {pName}: ", ex);
            }
        }
    }
}
