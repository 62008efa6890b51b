/*
 * Drives a level with Run's scripted input and checks the cat's Animator parameters and which
 * helmet parts render. Cat finds the Animator under the SpaceflightMotor's object on every access,
 * and Shown reads the MeshRenderer enabled flag of named children of that object, so both need a
 * started level. The first test walks through pull, attach, walk, push-off and interact in order,
 * and each step depends on the state the one before it left. The second test starts with boots and
 * separates the launch, the hook attaching and the boots docking.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OrbitalShift.Tests
{
    public sealed class AnimationTests : Game
    {
        static Animator Cat => Object.FindFirstObjectByType<SpaceflightMotor>().GetComponentInChildren<Animator>();

        static bool[] Shown(params string[] parts) =>
            parts.Select(part => Cat.transform.Find(part).GetComponent<MeshRenderer>().enabled).ToArray();

        [Fact]
        public void TheCatAnimatorFollowsPullAttachWalkPushOffAndInteractWithTheHelmetHidden()
        {
            Start("Level_01");
            Run("wait 0.1");
            Assert.Equal(new[] { true, false, false, false }, Shown("Body", "Helmet", "Visor", "Neck_Seal"));
            Assert.False(Cat.GetBool("IsAttached"));

            // Pulling is read while the button is held and again 0.05 s after release, so it must
            // follow the held button rather than latch on.
            Run("look 0 -1000", "press leftButton", "wait 0.1");
            Assert.True(Cat.GetBool("Pulling"));
            Run("release leftButton", "wait 0.05");
            Assert.False(Cat.GetBool("Pulling"));

            Run("wait 1.5");
            Assert.Contains("traversal Attached", Run("show"));
            Assert.True(Cat.GetBool("IsAttached"));
            Assert.True(Cat.GetBool("Attach"));
            Assert.False(Cat.GetBool("IsMoving"));

            Run("press d", "wait 0.1");
            Assert.True(Cat.GetBool("IsMoving"));
            Run("release d", "wait 0.1");
            Assert.False(Cat.GetBool("IsMoving"));

            // Push-off must set PushOff and clear Attach at once, while IsAttached only has to
            // read false after a further 0.2 s.
            Run("tap space");
            Assert.True(Cat.GetBool("PushOff"));
            Assert.False(Cat.GetBool("Attach"));
            Run("wait 0.2");
            Assert.False(Cat.GetBool("IsAttached"));

            Run("tap f");
            Assert.True(Cat.GetBool("Interact"));

            // Disabling the driver must show all four parts, and enabling it again must hide the
            // helmet parts, so the hiding has to hold while the driver is enabled and not happen
            // only once at start.
            var driver = Object.FindFirstObjectByType<CatCharacterAnimationDriver>();
            driver.enabled = false;
            Assert.Equal(new[] { true, true, true, true }, Shown("Body", "Helmet", "Visor", "Neck_Seal"));
            driver.enabled = true;
            Assert.Equal(new[] { true, false, false, false }, Shown("Body", "Helmet", "Visor", "Neck_Seal"));
        }

        [Fact]
        public void ALaunchTriggersFireButABusyHookDoesNotAndWornBootsDecideAttachment()
        {
            Start("Level_01", boots: true);
            Run("wait 0.1", "look 0 -1000", "tap leftButton", "wait 0.02");
            Assert.True(Cat.GetBool("Fire"), "Fire on launch");
            // Fire is reset by hand here, so the false reading after the second click can only
            // mean that a busy hook did not fire again.
            Cat.ResetTrigger("Fire");
            Run("wait 0.2", "tap leftButton");
            Assert.Contains("grapple attached", Run("show"));
            Assert.False(Cat.GetBool("Fire"));
            Assert.False(Cat.GetBool("IsAttached"));

            // With boots worn, attachment after the wait shows as boots docked, and both
            // IsAttached and Attach must follow it.
            Run("wait 1.5");
            Assert.Contains("boots docked", Run("show"));
            Assert.True(Cat.GetBool("IsAttached"));
            Assert.True(Cat.GetBool("Attach"));
            Run("tap space");
            Assert.True(Cat.GetBool("PushOff"), "PushOff when the boots undock");
        }
    }
}
