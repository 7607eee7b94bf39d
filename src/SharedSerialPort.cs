/*
 * Shares one SerialPort per port name among callers and counts opens, so the first Open opens the
 * port and the Close that brings the count to zero closes it. Incoming data and errors go to
 * callbacks that are held only weakly. A callback whose target has been collected is pruned the
 * next time its list is walked. A command sender sets Claimed to hold the instance lock across its
 * write and read. While that lock is held, the DataReceived handler blocks and leaves the reply in
 * the buffer. The same lock guards every port call and both callback lists.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Microsoft.PointOfService;

namespace IxbeNia
{
  class SharedSerialPort
  {
    /// <summary>
    /// Guards s_openPorts across all instances, while syncObject guards one port's count, callbacks
    /// and I/O.
    /// </summary>
    private static object s_syncObject = new object();
    /// <summary>
    /// Open calls not yet matched by Close.
    /// </summary>
    private int _refCount;
    private SerialPort _port;
    private bool _Claimed;
    private List<WeakDelegate> _wddatacallbacks;
    private List<WeakDelegate> _wderrorcallbacks;

    private object syncObject = new Object();

    /// <summary>
    /// Names match without regard to case, so COM3 and com3 share one instance.
    /// </summary>
    private static Dictionary<string, SharedSerialPort> s_openPorts = new Dictionary<string, SharedSerialPort>(StringComparer.OrdinalIgnoreCase);

    private SharedSerialPort(SerialPort port)
    {
      _port = port;

      _port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
      _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);

      _wddatacallbacks = new List<WeakDelegate>();
      _wderrorcallbacks = new List<WeakDelegate>();
    }

    /// <summary>
    /// Calls each live error callback on the event thread, newest first, and drops entries whose
    /// target is gone; walking backwards keeps the indices valid while removing.
    /// </summary>
    void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      lock (syncObject)
      {
        for (int i = _wderrorcallbacks.Count - 1; i >= 0; i--)
        {
          WeakDelegate weakCallback = _wderrorcallbacks[i];
          SharedSerialErrorReceivedCallback callback = weakCallback.Target as SharedSerialErrorReceivedCallback;

          if (null == callback)
          {
            _wderrorcallbacks.Remove(weakCallback);
            continue;
          }

          callback();
        }
      }
    }

    void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      // The handler waits while a command holds the port, so the command's reply stays in the
      // buffer for IssueCommand to read.
      lock (syncObject)
      {
        if (!Claimed)
        {
          // ReadExisting empties the buffer as text, and the same string goes to every listener.
          var data = _port.ReadExisting();

          for (int i = _wddatacallbacks.Count - 1; i >= 0; i--)
          {
            WeakDelegate weakCallback = _wddatacallbacks[i];
            SharedSerialDataReceivedCallback callback = weakCallback.Target as SharedSerialDataReceivedCallback;

            if (null == callback)
            {
              _wddatacallbacks.Remove(weakCallback);
              continue;
            }
            try
            {
              // Each listener runs asynchronously through BeginInvoke, so a slow listener does not
              // hold the lock. A listener that cannot be started is dropped at once.
              callback.BeginInvoke(data, new AsyncCallback(MessageCallback), new Object[] { callback, weakCallback });
            }
            catch (Exception)
            {
              _wddatacallbacks.Remove(weakCallback);
            }
          }
        }
      }
    }

    /// <summary>
    /// AsyncState carries the delegate at index 0 and its weak entry at index 1. EndInvoke rethrows
    /// whatever the callback raised, and that entry is then removed under the lock.
    /// </summary>
    private void MessageCallback(IAsyncResult result)
    {
      SharedSerialDataReceivedCallback sharedCallback = (SharedSerialDataReceivedCallback)(((Object[])(result.AsyncState))[0]);

      try
      {
        sharedCallback.EndInvoke(result);
      }
      catch (Exception)
      {
        WeakDelegate weakCallback = (WeakDelegate)(((Object[])(result.AsyncState))[1]);
        lock (syncObject)
        {
          _wddatacallbacks.Remove(weakCallback);
        }
      }

    }

    /// <summary>
    /// The settings from the first call for a name stay in effect, and later arguments for that
    /// name are ignored. The port is created here but not opened.
    /// </summary>
    public static SharedSerialPort GetSharedSerialPort(String portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, int readBufferSize)
    {
      SharedSerialPort sharedPort = null;

      lock (s_syncObject)
      {
        if (s_openPorts.TryGetValue(portName, out sharedPort))
        {
          return sharedPort;
        }

        sharedPort = new SharedSerialPort(new SerialPort(portName, baudRate, parity, dataBits, stopBits));
        sharedPort._port.ReadBufferSize = readBufferSize;
        s_openPorts.Add(portName, sharedPort);
      }

      return sharedPort;
    }

    /// <summary>
    /// Removes any entry for the same delegate, and any collected entry, before adding. Attaching
    /// twice therefore leaves one entry, and passing false only detaches.
    /// </summary>
    public void SetDataCallback(bool attach, SharedSerialDataReceivedCallback dataCallback)
    {
      lock (syncObject)
      {
        for (int i = _wddatacallbacks.Count - 1; i >= 0; i--)
        {
          WeakDelegate weakCallback = _wddatacallbacks[i];
          SharedSerialDataReceivedCallback callback = weakCallback.Target as SharedSerialDataReceivedCallback;
          if (null == callback || callback == dataCallback)
          {
            _wddatacallbacks.Remove(weakCallback);
            continue;
          }
        }

        if (attach)
        {
          _wddatacallbacks.Add(new WeakDelegate(dataCallback));
        }
      }
    }

    public void SetErrorCallback(bool attach, SharedSerialErrorReceivedCallback errorCallback)
    {
      lock (syncObject)
      {
        for (int i = _wderrorcallbacks.Count - 1; i >= 0; i--)
        {
          WeakDelegate weakCallback = _wderrorcallbacks[i];
          SharedSerialErrorReceivedCallback callback = weakCallback.Target as SharedSerialErrorReceivedCallback;
          if (null == callback || callback == errorCallback)
          {
            _wderrorcallbacks.Remove(weakCallback);
            continue;
          }
        }

        if (attach)
        {
          _wderrorcallbacks.Add(new WeakDelegate(errorCallback));
        }
      }
    }

    /// <summary>
    /// Returns true only for the call that raises the count from zero. That tells a caller such as
    /// OpenSerialPort that the device still needs its setup commands.
    /// </summary>
    public bool Open()
    {
      var opened = false;

      lock (syncObject)
      {
        if (_refCount == 0)
        {
          if (!_port.IsOpen)
          {
            _port.Open();
          }

          opened = true;
        }

        _refCount++;
      }

      return opened;
    }

    /// <summary>
    /// The close runs on a pool thread while this thread waits up to 2000 ms holding the lock, and
    /// both callback lists are emptied after it succeeds. An exception from it is rethrown wrapped
    /// in PosControlException. On a timeout the name leaves the shared table, so the next
    /// GetSharedSerialPort builds a new instance.
    /// </summary>
    public void Close()
    {
      lock (syncObject)
      {
        _refCount--;

        if (_refCount == 0 && _port.IsOpen)
        {
          // Background port close
          var portClosed = new AutoResetEvent(false);

          Exception threadException = null;

          ThreadPool.QueueUserWorkItem(state =>
          {
            try
            {
              _port.Close();

              // Port is closed, free all of the delegates
              _wddatacallbacks.Clear();
              _wderrorcallbacks.Clear();
            }
            catch (Exception ex)
            {
              threadException = ex;
            }
            finally
            {
              portClosed.Set();
            }
          });

          if (!portClosed.WaitOne(2000, false))
          {
            lock (s_syncObject)
            {
              s_openPorts.Remove(_port.PortName);
            }
          }

          if (null != threadException)
          {
            throw new PosControlException("Unable to close serial port.", ErrorCode.Failure, threadException);
          }
        }
      }
    }

    /// <summary>
    /// DiscardInBuffer, Write, Read and BytesToRead each take the instance lock. Monitor locks are
    /// reentrant, so a sender already holding Claimed can call them without blocking itself.
    /// </summary>
    public void DiscardInBuffer()
    {
      lock (syncObject)
      {
        _port.DiscardInBuffer();
      }
    }

    public void Write(String text)
    {
      lock (syncObject)
      {
        _port.Write(text);
      }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
      lock (syncObject)
      {
        return _port.Read(buffer, offset, count);
      }
    }

    public int BytesToRead
    {
      get
      {
        lock (syncObject)
        {
          return _port.BytesToRead;
        }
      }
    }

    /// <summary>
    /// Setting true enters the instance monitor and setting false exits it, so every true must be
    /// matched by false on the same thread, as IssueCommand does in its finally block.
    /// </summary>
    public bool Claimed
    {
      get
      {
        return _Claimed;
      }

      set
      {
        if (value)
        {
          Monitor.Enter(syncObject);
        }
        else
        {
          Monitor.Exit(syncObject);
        }

        _Claimed = value;
      }
    }
  }

  /// <summary>
  /// Keeps only a weak reference to a delegate's target object, plus the delegate type and method
  /// name. Target rebuilds a fresh delegate from these on each read, or gives null once the target
  /// is collected.
  /// </summary>
  class WeakDelegate : WeakReference
  {
    Type type;
    string methodname;
    /// <summary>
    /// <param name="callback">The System.Delegate that is the System.WeakReference target.</param>
    /// </summary>
    public WeakDelegate(Delegate callback)
      : base(callback.Target)
    {
      methodname = callback.Method.Name;
      type = callback.GetType();
    }

    /// <summary>
    /// <para>Gets or sets the System.Delegate that is the target of this System.WeakDelegate</para>
    /// </summary>
    public override object Target
    {
      get
      {
        object target = base.Target;
        if (target == null) return null;
        // Each read makes a new delegate, so SetDataCallback matches it to the caller's delegate
        // by equal target and method, not by identity.
        return Delegate.CreateDelegate(type, target, methodname);
      }

      set
      {
        Delegate d = value as Delegate;
        if (d == null)
          throw new ArgumentException(Strings.IDS_VALUE_MUST_BE_DELEGATE);

        base.Target = d.Target;
        methodname = d.Method.Name;
        type = d.GetType();
      }
    }
  }
}
