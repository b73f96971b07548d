/*
 * Wraps an external USB timer library that is loaded at run time from a DLL beside the executable,
 * and reaches every one of its members through reflection. The constructor loads the assembly,
 * creates the library object and subscribes private generic handlers to its events. Those handlers
 * pull device ids and text out of the event arguments and re-raise them as LineReceived,
 * RawReceived and StatusChanged. Start must run before events or device lists are expected, and
 * Dispose stops the object and removes every handler it attached. FindConnectedDevices runs that
 * whole cycle on a throwaway instance to probe for devices.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace Peldevik.DragRacing.Local;

internal sealed class AlgeTimyUsbBridge : IDisposable
{
    private readonly Assembly _assembly;
    private readonly Type _timyUsbType;
    private readonly object _timyUsb;
    /// <summary>
    /// Each subscription made by Attach is kept here so that Dispose removes exactly the delegates
    /// it added.
    /// </summary>
    private readonly List<(EventInfo Event, Delegate Handler)> _handlers = [];
    /// <summary>
    /// Guards Start and Stop so that repeated calls do nothing. It is set only after the library
    /// call returns, so a Start that throws leaves it false.
    /// </summary>
    private bool _started;

    public event Action<int, string>? LineReceived;
    public event Action<int, string>? RawReceived;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// The optional synchronizer is passed to the library's constructor only if the library has one
    /// taking ISynchronizeInvoke. Events the library does not expose, or whose delegate does not
    /// take two arguments, are skipped silently by Attach.
    /// </summary>
    public AlgeTimyUsbBridge(ISynchronizeInvoke? synchronizeInvoke = null)
    {
        _assembly = LoadAssembly();
        _timyUsbType = _assembly.GetType("Alge.TimyUsb", throwOnError: true)!;
        _timyUsb = CreateTimyUsb(_timyUsbType, synchronizeInvoke);
        Attach("LineReceived", nameof(OnLineReceived));
        Attach("RawReceived", nameof(OnRawReceived));
        Attach("DeviceConnected", nameof(OnDeviceConnected));
        Attach("DeviceDisconnected", nameof(OnDeviceDisconnected));
        Attach("HeartbeatReceived", nameof(OnHeartbeatReceived));
        Attach("Error", nameof(OnError));
    }

    public static bool IsAvailable =>
        File.Exists(DllPath);

    /// <summary>
    /// IntPtr.Size is 8 in a 64-bit process, so the DLL chosen matches the bitness of the running
    /// process.
    /// </summary>
    public static string DllPath =>
        Path.Combine(AppContext.BaseDirectory, IntPtr.Size == 8 ? "AlgeTimyUsb.x64.dll" : "AlgeTimyUsb.x86.dll");

    /// <summary>
    /// Never throws. A missing DLL, or any failure while probing, yields an empty list with error
    /// set to a message; for failures it is the innermost exception's message.
    /// </summary>
    public static List<AlgeTimyUsbDevice> FindConnectedDevices(out string? error)
    {
        error = null;
        if (!IsAvailable)
        {
            error = "DLL ALGE Timy USB absente";
            return [];
        }

        try
        {
            using var probe = new AlgeTimyUsbBridge();
            probe.Start();
            // Waits 650 ms after Start before asking for devices, then stops. The using disposes
            // the probe even if a step throws.
            Thread.Sleep(650);
            var devices = probe.GetConnectedDevices();
            probe.Stop();
            return devices;
        }
        catch (Exception ex)
        {
            error = ex.GetBaseException().Message;
            return [];
        }
    }

    public void Start()
    {
        if (_started)
            return;
        // If the library has no parameterless Start, InvokeVoid does nothing and the bridge still
        // counts as started.
        InvokeVoid("Start");
        _started = true;
    }

    public void Stop()
    {
        if (!_started)
            return;
        InvokeVoid("Stop");
        _started = false;
    }

    public void Send(string command)
    {
        // Unlike Start and Stop, a missing Send(string) throws instead of being skipped.
        var method = _timyUsbType.GetMethod("Send", [typeof(string)])
            ?? throw new MissingMethodException("Alge.TimyUsb", "Send(string)");
        method.Invoke(_timyUsb, [command]);
    }

    public List<AlgeTimyUsbDevice> GetConnectedDevices()
    {
        var method = _timyUsbType.GetMethod("GetConnectedDevices", Type.EmptyTypes);
        // A missing method, a null result or a result that is not enumerable all give an empty
        // list.
        if (method?.Invoke(_timyUsb, null) is not IEnumerable devices)
            return [];

        var result = new List<AlgeTimyUsbDevice>();
        foreach (var device in devices)
        {
            var id = GetDeviceId(device);
            // Devices whose id cannot be read come back as 0 and are dropped, along with any other
            // non-positive id.
            if (id > 0)
                result.Add(new AlgeTimyUsbDevice(id, $"USB #{id} Timy3"));
        }
        // Keeps the first device for each id and sorts by id: ids 3, 1, 3 give two entries, #1
        // then #3.
        return result.GroupBy(d => d.Id).Select(g => g.First()).OrderBy(d => d.Id).ToList();
    }

    public void Dispose()
    {
        Stop();
        foreach (var (eventInfo, handler) in _handlers)
        {
            // Each removal is tried on its own and failures are ignored, so one bad removal does
            // not stop the rest or the final Dispose of the library object.
            try { eventInfo.RemoveEventHandler(_timyUsb, handler); }
            catch { }
        }
        _handlers.Clear();
        if (_timyUsb is IDisposable disposable)
            disposable.Dispose();
    }

    private static Assembly LoadAssembly()
    {
        if (!File.Exists(DllPath))
            throw new FileNotFoundException("DLL ALGE Timy USB introuvable", DllPath);

        return Assembly.LoadFile(DllPath);
    }

    /// <summary>
    /// Falls back to the parameterless constructor when no synchronizer is given or the library
    /// lacks the matching constructor.
    /// </summary>
    private static object CreateTimyUsb(Type timyUsbType, ISynchronizeInvoke? synchronizeInvoke)
    {
        if (synchronizeInvoke != null)
        {
            var ctor = timyUsbType.GetConstructor([typeof(ISynchronizeInvoke)]);
            if (ctor != null)
                return ctor.Invoke([synchronizeInvoke]);
        }

        return Activator.CreateInstance(timyUsbType)
            ?? throw new InvalidOperationException("Impossible de creer Alge.TimyUsb");
    }

    private void Attach(string eventName, string handlerName)
    {
        var eventInfo = _timyUsbType.GetEvent(eventName);
        var eventHandlerType = eventInfo?.EventHandlerType;
        var invoke = eventHandlerType?.GetMethod("Invoke");
        // Only delegates with exactly two parameters qualify. The second parameter's type becomes
        // the handler's type argument, which lets each handler read its arguments without a
        // compile-time type.
        var argsType = invoke?.GetParameters().Length == 2 ? invoke.GetParameters()[1].ParameterType : null;
        if (eventInfo == null || eventHandlerType == null || argsType == null)
            return;

        // handlerName must name a private instance method of this class with one type parameter
        // and a (sender, args) signature.
        var method = GetType()
            .GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(argsType);
        var handler = Delegate.CreateDelegate(eventHandlerType, this, method);
        eventInfo.AddEventHandler(_timyUsb, handler);
        _handlers.Add((eventInfo, handler));
    }

    private void InvokeVoid(string methodName)
    {
        var method = _timyUsbType.GetMethod(methodName, Type.EmptyTypes);
        method?.Invoke(_timyUsb, null);
    }

    private void OnLineReceived<TEventArgs>(object? sender, TEventArgs args)
    {
        var line = GetStringProperty(args, "Data");
        var deviceId = GetEventDeviceId(args);
        // Blank or whitespace payloads are not forwarded. deviceId is 0 when the arguments carry
        // no readable device.
        if (!string.IsNullOrWhiteSpace(line))
            LineReceived?.Invoke(deviceId, line);
    }

    private void OnRawReceived<TEventArgs>(object? sender, TEventArgs args)
    {
        var raw = GetStringProperty(args, "Data");
        var deviceId = GetEventDeviceId(args);
        if (!string.IsNullOrWhiteSpace(raw))
            RawReceived?.Invoke(deviceId, raw);
    }

    private void OnDeviceConnected<TEventArgs>(object? sender, TEventArgs args) =>
        StatusChanged?.Invoke($"Timy USB #{GetEventDeviceId(args)} connecte");

    private void OnDeviceDisconnected<TEventArgs>(object? sender, TEventArgs args) =>
        StatusChanged?.Invoke($"Timy USB #{GetEventDeviceId(args)} deconnecte");

    /// <summary>
    /// Attached like the other handlers, but raises nothing.
    /// </summary>
    private void OnHeartbeatReceived<TEventArgs>(object? sender, TEventArgs args)
    {
    }

    private void OnError<TEventArgs>(object? sender, TEventArgs args)
    {
        var deviceId = GetEventDeviceId(args);
        var err = GetStringProperty(args, "ErrorMessage");
        // Errors with no message text are dropped instead of reported.
        if (!string.IsNullOrWhiteSpace(err))
            StatusChanged?.Invoke($"Timy USB #{deviceId}: {err}");
    }

    /// <summary>
    /// Reads the arguments' Device property, then that object's public Id field, which must be an
    /// int. Anything missing or of another type yields 0.
    /// </summary>
    private static int GetEventDeviceId<TEventArgs>(TEventArgs args) =>
        GetDeviceId(args?.GetType().GetProperty("Device")?.GetValue(args));

    private static int GetDeviceId(object? device)
    {
        if (device == null)
            return 0;
        return device.GetType().GetField("Id")?.GetValue(device) is int id ? id : 0;
    }

    /// <summary>
    /// Returns an empty string for null arguments, a missing property or a null value, which the
    /// callers then treat as blank.
    /// </summary>
    private static string GetStringProperty<TEventArgs>(TEventArgs args, string propertyName) =>
        args?.GetType().GetProperty(propertyName)?.GetValue(args)?.ToString() ?? "";
}

/// <summary>
/// Id is always positive when built by GetConnectedDevices, and Name is the display text made from
/// it.
/// </summary>
internal sealed record AlgeTimyUsbDevice(int Id, string Name);
