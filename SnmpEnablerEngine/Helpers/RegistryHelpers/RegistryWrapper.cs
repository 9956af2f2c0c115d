using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;


namespace SnmpEnablerEngine.Helpers.RegistryHelpers
{       
    /// <summary>
    /// Abstract registry access in which every member takes a RegistryHive plus a subkey path, so
    /// callers never open keys themselves and each subclass decides how a hive is opened. Data
    /// crosses this boundary only as strings, paired with a RegistryValueKind that tells the
    /// subclass how to convert it. SetValue and CreateValue take the same arguments in a different
    /// order: the kind comes last in SetValue but before the data in CreateValue. The enumerations
    /// return an untyped ArrayList, so callers must cast each element to the documented type:
    /// strings for keys and KeyValuePair for values. GetValue is documented to return an empty
    /// string for a missing value, so an absent value and an empty one look the same; call
    /// ValueExist first when the difference matters.
    /// </summary>
    public abstract class RegistryWrapper
    {
        /// <summary>
        /// Determines if a subkey exists.
        /// </summary>
        /// <param name="RootKey">
        /// The parent key of the subkey in question.
        /// </param>
        /// <param name="key">
        /// The subkey to look for.
        /// </param>
        /// <returns>
        /// true If the subkey is found, otherwise false.
        /// </returns>
         public abstract bool KeyExist(RegistryHive RootKey, String key);
      
        /// <summary>
        /// Determines if a value exists under a subkey
        /// </summary>
        /// <param name="RootKey">
        /// The parent key of the subkey wherein which the value is located.
        /// </param>
        /// <param name="key">
        /// The subkey path wherein which the value in question is located. /HKCS/System/CurrentControlSet
        /// </param>
        /// <param name="valueName">
        /// The value name to look for.
        /// </param>
        /// <returns>
        /// true If the the value is found, otherwise false.
        /// </returns>
         public abstract bool ValueExist(RegistryHive RootKey, String key, String valueName);
      
        /// <summary>
        /// Creates a new registry subkey.
        /// </summary>
        /// <param name="RootKey">
        /// he parent key of the subkey to be created.
        /// </param>
        /// <param name="key">
        /// The subkey name to be created.
        /// </param>
         public abstract void CreateKey(RegistryHive RootKey, String key);
     
        /// <summary>
        /// Deletes a subkey
        /// </summary>
        /// <param name="RootKey">
        /// The parent key of the subkey to be deleted.
        /// </param>
        /// <param name="key">
        /// The subkey name subject to be deleted.
        /// </param>
         public abstract void DeleteKey(RegistryHive RootKey, String key);

        /// <summary>
        /// This function will enumerate the registry keys under a given key.
        /// </summary>
        /// <param name="RootKey">
        /// The parent key.
        /// </param>
        /// <param name="key">
        /// The subkey to be enumerated.
        /// </param>
        /// <param name="subKeys">
        /// True if the function should recursively enumerate the subkeys of the parent key.
        /// </param>
        /// <returns>
        /// a single dimensional array list of strings representing the enumerated keys. String.length = 0 if nothing was found.
        /// </returns>
         public abstract ArrayList EnumerateKeys(RegistryHive RootKey, String key, bool subKeys);

        /// <summary>
        /// Enumerates the values of a subkey
        /// </summary>
        /// <param name="RootKey">
        /// The parent key.
        /// </param>
        /// <param name="key">
        /// The subkey to be enumerated.
        /// </param>
        /// <returns>
        /// An arraylist of KeyValuePair object.
        /// </returns>
         public abstract ArrayList EnumerateValues(RegistryHive RootKey, String key);

        /// <summary>
        /// gets the data of a registry value
        /// </summary>        
        /// <param name="RootKey">
        /// The value's parent key
        /// </param>
        /// <param name="key">
        /// The value's subkey.
        /// </param>
        /// <param name="valueName">
        /// The name of the value.
        /// </param>
        /// <returns>
        /// The value if the value is found, otherwise an empty string.
        /// </returns>
         public abstract String GetValue(RegistryHive RootKey, String key, String valueName, RegistryValueKind ValueType);
   

        /// <summary>
        /// sets the value of an existing registry value.
        /// </summary>
        /// <param name="RootKey">
        /// The value's parent key
        /// </param>
        /// <param name="key">
        /// The value's subkey
        /// </param>
        /// <param name="valueName">
        /// The value's name
        /// </param>
        /// <param name="value">
        /// The value to put in the registry
        /// </param>
         public abstract void SetValue(RegistryHive RootKey, String key, String valueName, String value, RegistryValueKind ValueType);
   

        /// <summary>
        /// Creates a new registry value.
        /// </summary>        
        /// <param name="RootKey">
        /// The value's parent key
        /// </param>
        /// <param name="key">
        /// The value's subkey
        /// </param>
        /// <param name="valueName">
        /// The value's name
        /// </param>
        /// <param name="value">
        /// The value to put in the registry
        /// </param>
         public abstract void CreateValue(RegistryHive RootKey, String key, String valueName, RegistryValueKind ValueType, String value);
     

        /// <summary>
        /// Deletes a registry value.
        /// </summary>
        /// <param name="RootKey">
        /// The value's parent key
        /// </param>
        /// <param name="key">
        /// The value's subkey
        /// </param>
        /// <param name="valueName">
        /// The value to delete
        /// </param>
         public abstract void DeleteValue(RegistryHive RootKey, String key, String valueName);
    }    
}
