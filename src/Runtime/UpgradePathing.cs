/*
 * Defines a two-member internal enum naming the available upgrade pathing choices.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using MagicaCloth2;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OlympianArsenal.Runtime
{
    internal enum UpgradePathing
    {
        /// <summary>
        /// First member, value 0, so an unassigned field of this type defaults to CrossBiome.
        /// </summary>
        CrossBiome,
        Classic
    }
}
