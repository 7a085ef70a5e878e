using EntityStates;
using GohanMod.Components;
using UnityEngine;

namespace GohanMod.States
{
    // A jump pressed while airborne with every jump already spent switches to flight instead.
    public class GohanMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            // Jumps count as spent once jumpCount reaches maxJumpCount, with a zero count treated
            // as one.
            if (isAuthority && jumpInputReceived && characterMotor && characterBody && !characterMotor.isGrounded
                && characterMotor.jumpCount >= Mathf.Max(1, characterBody.maxJumpCount))
            {
                // Clearing the input keeps the base state from also jumping this frame.
                jumpInputReceived = false;
                GohanController.SetFlying(outer, true);
            }
            else
                base.ProcessJump();
        }
    }
}
