using BepInEx.Configuration;
using EntityStates;
using GohanMod.Components;
using GohanMod.DebugTools;
using GohanMod.Effects;
using GohanMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace GohanMod.States
{
}
