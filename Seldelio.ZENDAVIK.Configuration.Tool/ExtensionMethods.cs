/*
 * Static clipboard helpers that store and fetch an object under a data format named after the
 * given type's Name. When the clipboard raises a COMException, each helper retries once after
 * Thread.Sleep(0). Any other failure is reported as false instead of being thrown.
 */
using System;
using System.Windows;
using System.Threading;

namespace Seldelio.ZENDAVIK.Configuration.Tool
{
    static class ExtensionMethods
    {
        public static bool ClipboardSetData<T>(T data, Type type)
        {
            try
            {
                Clipboard.SetData(type.Name, data);
                return true;
            }
            catch(System.Runtime.InteropServices.COMException)
            {
                // Possible contention on the clipboard, try once more
                Thread.Sleep(0);
                try
                {
                    Clipboard.SetData(type.Name, data);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch(Exception)
            {
            }
            return false;
        }

        public static bool ClipboardGetData<T>( out T data, Type type )
        {
            try
            {
                // If the stored object is not a T, or is null when T is a value type, the cast
                // throws inside this try and the method returns false with default(T). If the
                // stored object is null and T is a reference type, the method returns true with
                // data null.
                data = (T)Clipboard.GetData(type.Name);
                return true;
            }
            catch(System.Runtime.InteropServices.COMException)
            {
                // Possible contention on the clipboard, try once more
                Thread.Sleep( 0 );
                try
                {
                    data = (T)Clipboard.GetData( type.Name );
                    return true;
                }
                catch
                {
                    data = default(T);
                    return false;
                }
            }
            catch(Exception)
            {
            }
            data = default(T);
            return false;
        }
    }
}
