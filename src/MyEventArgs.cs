/*
 * Event data pairing a property name with an associated value.
 */
using System;

namespace Daz_to_VAR_Converter;
public class MyEventArgs : EventArgs
{
    public string Property { get; set; }
    public object value { get; set; }
}
