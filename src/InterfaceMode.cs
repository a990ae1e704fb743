/*
 * Two ways to present the interface: attached natively or floating legacy.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal enum InterfaceMode {
    NativeAttached,
    FloatingLegacy
}
