/*
 * Big Bang Attack's charge and throw states share VegetaFighter.BigBang; releasing the charge
 * creates a VegetaThrowBigBang through CreateThrow.
 */
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>Big Bang Attack: charge the ki bomb, then throw it.</summary>
    public class VegetaChargeBigBang : ChargeBomb
    {
        protected override BombProfile Profile => VegetaFighter.BigBang;
        protected override ThrowBomb CreateThrow() => new VegetaThrowBigBang();
    }
    public class VegetaThrowBigBang : ThrowBomb
    {
        protected override BombProfile Profile => VegetaFighter.BigBang;
    }
}
