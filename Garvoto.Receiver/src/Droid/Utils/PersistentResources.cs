/*
 * Stores and retrieves arbitrary values as JSON strings in the app's "GarvotoResources" shared
 * preferences, keyed by name. Every call looks up MainActivity afresh and, on failure, prints the
 * exception and returns false or default(T).
 */
using Android.Content;
using Android.Runtime;
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Garvoto.Commons;
using Garvoto.Receiver.Ionic.Android.Others.RealTimeDatabase;

namespace  Garvoto.Receiver.Droid.Utils
{
    public  class PersistentResources
    {
        /// <summary>
        /// Stores the value as JSON under the given key in the "GarvotoResources" preferences. A
        /// null value is refused with false and leaves any stored entry unchanged.
        /// </summary>
        public static bool SetResource<T>(string name, T res)
        {
            try
            {
                ISharedPreferences prefs = MainActivity.GetInstance()?.GetSharedPreferences("GarvotoResources", FileCreationMode.Private);

                if (res == null)
                {
                    return false;
                }

                string str = JsonConvert.SerializeObject(res);

                ISharedPreferencesEditor editor = prefs?.Edit();

                editor?.PutString(name, str);

                // If no activity is available the editor is null, so Commit throws and the catch
                // returns false.
                return editor.Commit();
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when the key is absent, when no
        /// activity is available, or when the stored JSON cannot be deserialized to T.
        /// </summary>
        public static T GetResource<T>(string name)
        {
            try
            {
                ISharedPreferences prefs = MainActivity.GetInstance()?.GetSharedPreferences("GarvotoResources", FileCreationMode.Private);
                string str = prefs?.GetString(name, null);
                return str == null ? default(T) : JsonConvert.DeserializeObject<T>(str);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
                return default(T);
            }
        }

        public static bool RemoveResource(string name)
        {
            try
            {
                ISharedPreferences prefs = MainActivity.GetInstance()?.GetSharedPreferences("GarvotoResources", FileCreationMode.Private);
                // True only when the activity exists and the removal commit succeeds; removing an
                // absent key still commits.
                return prefs?.Edit()?.Remove(name)?.Commit() == true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }
    }
}
