/*
 * Registry hive and value-kind choices for addressing registry values.
 */
using System;
using Microsoft.Win32;

namespace PrinterRepairAssistant.SystemApi
{
    public enum RegHive { HKLM, HKCU }
    public enum RegKind { String, ExpandString, DWord, QWord, MultiString, Binary }
}
