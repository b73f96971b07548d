// STAND-IN for the ALGE Timy USB library (AlgeTimyUsb.x64.dll), which can't be had here.
// It stands for one Timy on its USB cable: the Timy is whatever listens on the loopback TCP port of
// the setting AlgeTimyUsbPort. While the connection to it is up, it is device #1; each text line it
// sends raises LineReceived, and Send writes back to it. Only the members that the program's
// AlgeTimyUsbBridge calls are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Alge
{
    public sealed class TimyUsbDevice
    {
        public int Id;
    }

    public sealed class TimyUsbLineEventArgs : EventArgs
    {
        public TimyUsbLineEventArgs(TimyUsbDevice device, string data) { Device = device; Data = data; }
        public TimyUsbDevice Device { get; }
        public string Data { get; }
    }

    public sealed class TimyUsbDeviceEventArgs : EventArgs
    {
        public TimyUsbDeviceEventArgs(TimyUsbDevice device) { Device = device; }
        public TimyUsbDevice Device { get; }
    }

    public sealed class TimyUsbErrorEventArgs : EventArgs
    {
        public TimyUsbErrorEventArgs(TimyUsbDevice device, string errorMessage) { Device = device; ErrorMessage = errorMessage; }
        public TimyUsbDevice Device { get; }
        public string ErrorMessage { get; }
    }

    public sealed class TimyUsb : IDisposable
    {
        private readonly TimyUsbDevice _device = new TimyUsbDevice { Id = 1 };
        private readonly ISynchronizeInvoke? _synchronizeInvoke;
        private readonly object _gate = new object();
        private TcpClient? _client;
        private Thread? _reader;
        private volatile bool _running;

        public TimyUsb() { }

        public TimyUsb(ISynchronizeInvoke synchronizeInvoke) { _synchronizeInvoke = synchronizeInvoke; }

        public event EventHandler<TimyUsbLineEventArgs>? LineReceived;
        public event EventHandler<TimyUsbLineEventArgs>? RawReceived;
        public event EventHandler<TimyUsbDeviceEventArgs>? DeviceConnected;
        public event EventHandler<TimyUsbDeviceEventArgs>? DeviceDisconnected;
        public event EventHandler<TimyUsbDeviceEventArgs>? HeartbeatReceived;
        public event EventHandler<TimyUsbErrorEventArgs>? Error;

        private static int Port => int.Parse(ConfigurationManager.AppSettings["AlgeTimyUsbPort"] ?? "4449");

        public void Start()
        {
            if (_running) return;
            _running = true;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Timy USB stand-in" };
            _reader.Start();
        }

        public void Stop()
        {
            _running = false;
            lock (_gate)
            {
                _client?.Close();
                _client = null;
            }
        }

        public void Send(string text)
        {
            TcpClient? client;
            lock (_gate) client = _client;
            if (client is null) throw new InvalidOperationException("Aucun Timy USB connecte");
            var bytes = Encoding.ASCII.GetBytes(text + "\r");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public List<TimyUsbDevice> GetConnectedDevices()
        {
            lock (_gate) return _client is null ? new List<TimyUsbDevice>() : new List<TimyUsbDevice> { _device };
        }

        public void Dispose() => Stop();

        private void ReadLoop()
        {
            while (_running)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, Port);
                    lock (_gate)
                    {
                        if (!_running) { client.Close(); return; }
                        _client = client;
                    }
                    Raise(() => DeviceConnected?.Invoke(this, new TimyUsbDeviceEventArgs(_device)));
                    using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var data = line;
                        Raise(() => LineReceived?.Invoke(this, new TimyUsbLineEventArgs(_device, data)));
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is IOException || ex is ObjectDisposedException)
                {
                    if (_running && ex is not SocketException) Raise(() => Error?.Invoke(this, new TimyUsbErrorEventArgs(_device, ex.Message)));
                }
                lock (_gate)
                {
                    var wasConnected = _client == client;
                    if (wasConnected) _client = null;
                    client.Close();
                    if (wasConnected && _running) Raise(() => DeviceDisconnected?.Invoke(this, new TimyUsbDeviceEventArgs(_device)));
                }
                if (_running) Thread.Sleep(200);
            }
        }

        private void Raise(Action raise)
        {
            // A form that is closing refuses BeginInvoke; its events are dropped then.
            try
            {
                if (_synchronizeInvoke is { InvokeRequired: true }) _synchronizeInvoke.BeginInvoke(raise, null);
                else raise();
            }
            catch (InvalidOperationException) { }
        }
    }
}
