/*
 * A background thread repeatedly opens a server on "foxagent-broker", records each line it
 * receives as an envelope, and answers with the fixed reply. The constructor returns only after
 * the first server instance exists, so a bridge's Connect finds it listening. Request reads the
 * inspection pipe name from the first envelope, so it needs a bridge that has registered. Dispose
 * clears _running and makes one empty connection to wake the thread from WaitForConnection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FoxAgent.Bridge.Tests
{
    // Plays the FoxAgent broker: answers every envelope on "foxagent-broker" with one reply line,
    // and talks to the Bridge's inspection pipe the way the broker does.
    internal sealed class TestBroker : IDisposable
    {
        /// <summary>
        /// Written by the serving thread and read by the test thread, so both sides lock it.
        /// </summary>
        public readonly List<string> Envelopes = new List<string>();
        private readonly string _reply;
        private readonly Thread _thread;
        /// <summary>
        /// Volatile, so the serving thread sees the false written by Dispose.
        /// </summary>
        private volatile bool _running = true;

        public TestBroker(string reply)
        {
            _reply = reply;
            using (var ready = new ManualResetEventSlim())
            {
                _thread = new Thread(() => Serve(ready)) { IsBackground = true };
                _thread.Start();
                // Blocks until the first server instance has been created.
                ready.Wait();
            }
        }

        public string InspectionPipe
        {
            get
            {
                lock (Envelopes)
                    return Regex.Match(Envelopes[0], "\"InspectionPipe\":\"([^\"]+)\"").Groups[1].Value;
            }
        }

        // A connection made while the Bridge is between two listeners is reset unread, so the
        // request is sent again.
        public string Request(string line, int attempts = 3)
        {
            // An IOException on write or read, with attempts left, waits 100 ms, closes this pipe
            // and tries again. A connect timeout and the last attempt's failure reach the caller.
            using (var pipe = new NamedPipeClientStream(".", InspectionPipe, PipeDirection.InOut))
            {
                pipe.Connect(3000);
                byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                try
                {
                    pipe.Write(data, 0, data.Length);
                    return new StreamReader(pipe, Encoding.UTF8).ReadLine();
                }
                catch (IOException) when (attempts > 1)
                {
                    Thread.Sleep(100);
                }
            }
            return Request(line, attempts - 1);
        }

        private void Serve(ManualResetEventSlim ready)
        {
            while (_running)
            {
                using (var pipe = new NamedPipeServerStream("foxagent-broker", PipeDirection.InOut))
                {
                    // Set on every loop; after the first time it has no effect.
                    ready.Set();
                    pipe.WaitForConnection();
                    string line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                    // The wake connection from Dispose sends no line, so ReadLine returns null and
                    // the loop ends.
                    if (!_running || line == null) break;
                    lock (Envelopes) Envelopes.Add(line);
                    byte[] data = Encoding.UTF8.GetBytes(_reply + "\n");
                    pipe.Write(data, 0, data.Length);
                }
            }
        }

        public void Dispose()
        {
            _running = false;
            try
            {
                using (var wake = new NamedPipeClientStream(".", "foxagent-broker", PipeDirection.InOut))
                    wake.Connect(1000);
            }
            catch (Exception) { }
            // A bounded wait; the thread is a background thread, so it cannot keep the process
            // alive.
            _thread.Join(2000);
        }
    }
}
