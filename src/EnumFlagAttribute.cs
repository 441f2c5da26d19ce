/*
 * Marker attribute with no data; deriving from PropertyAttribute lets a Unity property drawer be
 * bound to fields that carry it.
 */
using UnityEngine;

public class EnumFlagAttribute : PropertyAttribute
{
	public EnumFlagAttribute () {}
}
