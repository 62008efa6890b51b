/*
 * Tests free flight, collisions, attitude control, mouse look, cursor capture and the magnetic
 * grapple in Level_01. Input goes through Run, and state is read from the first motor, rotation
 * motor, grapple and look controller found in the scene. StartLevel loads the level and lets 0.1 s
 * pass before a test acts. Drift then sets the player's pose and velocity directly instead of
 * flying there. Several tests call StartLevel again partway through, so each section starts from a
 * freshly loaded scene. Run's screen text is matched for grapple state, labels, cursor state and
 * notifications.
 */
using OrbitalShift.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace OrbitalShift.Tests
{
    public sealed class FlightTests : Game
    {
        /// <summary>
        /// These properties search the scene on every access, so after each StartLevel they return
        /// the newly loaded level's objects.
        /// </summary>
        static SpaceflightMotor Player => Object.FindFirstObjectByType<SpaceflightMotor>();
        static SpaceflightRotationMotor Rotation => Object.FindFirstObjectByType<SpaceflightRotationMotor>();
        static MagneticGrapple Grapple => Object.FindFirstObjectByType<MagneticGrapple>();
        static FirstPersonLookController Look => Object.FindFirstObjectByType<FirstPersonLookController>();
        static Color ReticleColour => GameObject.Find("ReticleDot").GetComponent<Image>().color;

        void StartLevel()
        {
            Start("Level_01");
            Run("wait 0.1");
        }

        /// <summary>Sets the drifting player where a flight would have taken it.</summary>
        static void Drift(Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            // The pose is set first and the velocity second, so the next simulated step starts
            // from both.
            Player.transform.SetPositionAndRotation(position, rotation);
            Player.SetVelocity(velocity);
        }

        /// <summary>In front of the grapple-only +x side of MagneticPlatform_Faces, looking at it from 3.5 m.</summary>
        void HookTheFacesPlatformSide()
        {
            // Facing -x (yaw -90°) from x = -3 gives the 3.5 m DistanceLabel asserted in the hook
            // test. The 0.2 s wait lets the pose settle, and 0.3 s after the click the hook must
            // already hold.
            Drift(new Vector3(-3f, 0.5f, 4.5f), Quaternion.Euler(0f, -90f, 0f), Vector3.zero);
            Run("wait 0.2");
            Run("tap leftButton", "wait 0.3");
            Assert.True(Grapple.IsAttached);
        }

        [Fact]
        public void ForcesMoveTheFreeFlyerUntilThePlatformStopsIt()
        {
            StartLevel();
            // A force of -10000 along y must leave a vertical speed of about -2 after 0.05 s. The
            // platform then has to stop the player between y 0.9 and 0.98 with under 0.05 m/s
            // left.
            Player.AddForce(new Vector3(0f, -10000f, 0f));
            Run("wait 0.05");
            Assert.InRange(Player.Velocity.y, -2.1f, -1.9f);
            Assert.True(Player.transform.position.y < 1.02f);

            Run("wait 0.5");
            Assert.InRange(Player.transform.position.y, 0.9f, 0.98f);
            Assert.True(Player.Velocity.magnitude < 0.05f, "no bounce off a plain platform: " + Player.Velocity);
        }

        [Fact]
        public void OnlyTheImpactWallBouncesThePlayerBackAndAnOffCentreHitSpinsIt()
        {
            // Lying along x, the capsule's end meets a face head on: no lever arm, all linear.
            StartLevel();
            // Moving at -3 m/s into the impact wall, the player must come back at 0.8 to 1.2 m/s
            // along +x, about a third of its speed, reversed.
            Drift(new Vector3(0.5f, 1.5f, 1.5f), Quaternion.Euler(0f, 0f, 90f), new Vector3(-3f, 0f, 0f));
            Run("wait 0.6");
            Assert.InRange(Player.Velocity.x, 0.8f, 1.2f);

            StartLevel();
            // The same approach against the start platform's side must end below 0.05 m/s with x
            // between 2.8 and 3, stopped without any rebound.
            Drift(new Vector3(4.5f, -0.5f, 1.5f), Quaternion.Euler(0f, 0f, 90f), new Vector3(-3f, 0f, 0f));
            Run("wait 0.6");
            Assert.True(Player.Velocity.magnitude < 0.05f, "the start platform's side has no ImpactSurface: " + Player.Velocity);
            Assert.InRange(Player.transform.position.x, 2.8f, 3f);

            // Dropped onto the start platform's edge: the contact is off the centre line.
            StartLevel();
            // Starting at x = 2.2 and falling at 3 m/s, within 0.2 s the player must gain a spin
            // about z above 1 and a push along +x above 0.5.
            Drift(new Vector3(2.2f, 1.2f, 0f), Quaternion.identity, new Vector3(0f, -3f, 0f));
            Run("wait 0.2");
            Assert.True(Rotation.AngularVelocity.z > 1f, "spin " + Rotation.AngularVelocity);
            Assert.True(Player.Velocity.x > 0.5f, "pushed off the edge " + Player.Velocity);
        }

        [Fact]
        public void AttitudeKeysTorqueTheirOwnAxesAndStabilisationStopsTheSpinOnRelease()
        {
            StartLevel();
            // Each key is paired with the local axis it must spin about: w about -x, s about +x, a
            // about -y, d about +y, q about -z and e about +z.
            foreach (var (key, axis) in new[] { ("w", Vector3.left), ("s", Vector3.right), ("a", Vector3.down), ("d", Vector3.up), ("q", Vector3.back), ("e", Vector3.forward) })
            {
                Run("press " + key, "wait 0.2");
                Vector3 local = Player.transform.InverseTransformDirection(Rotation.AngularVelocity);
                float about = Vector3.Dot(local, axis);
                // The spin is taken in the player's local frame. It must exceed 0.04 along the
                // paired axis and stay under 0.01 off it, so a key cannot leak into other axes.
                Assert.True(about > 0.04f && (local - axis * about).magnitude < 0.01f, key + " spins " + local);

                // 1.2 s after release the spin must be under 0.01. The keys run in sequence, so
                // each one starts from the rest the previous key left.
                Run("release " + key, "wait 1.2");
                Assert.True(Rotation.AngularSpeed < 0.01f, key + " still spins " + Rotation.AngularVelocity);
            }
        }

        [Fact]
        public void MouseLookStaysWithinItsLimitsWhileTheBodyAndTheWeaponArmFollowTheView()
        {
            StartLevel();
            // A large horizontal look must clamp yaw at 45°, pointing the view along (1, 0, 1),
            // halfway between +z and +x.
            Run("look 2000 0");
            Assert.InRange(Look.LocalYaw, 44.9f, 45f);
            Vector3 view = Look.ViewTransform.forward;
            Assert.True(Vector3.Angle(view, new Vector3(1f, 0f, 1f)) < 1f, "view " + view);

            // After 2 s the body must have turned more than 20° from +z while the view stays
            // within 3° of where it was. The muzzle under GrappleGun must also point within 3° of
            // the view.
            Run("wait 2");
            Assert.True(Vector3.Angle(Player.transform.forward, Vector3.forward) > 20f, "the body turned after the view: " + Player.transform.forward);
            Assert.True(Vector3.Angle(Look.ViewTransform.forward, view) < 3f, "the view stayed on target: " + Look.ViewTransform.forward);
            Vector3 muzzle = Player.transform.Find("GrappleGun/Muzzle").forward;
            Assert.True(Vector3.Angle(muzzle, Look.ViewTransform.forward) < 3f, "the launcher points at the crosshair: " + muzzle);

            // Positive look y must stop at pitch -85 and negative look y at +85, one limit in each
            // direction.
            Run("look 0 3000");
            Assert.InRange(Look.LocalPitch, -85f, -84.9f);
            Run("look 0 -6000");
            Assert.InRange(Look.LocalPitch, 84.9f, 85f);
        }

        [Fact]
        public void AFreedCursorIgnoresTheMouseUntilAClickCapturesItButNotWhilePaused()
        {
            StartLevel();
            Assert.Contains("cursor Locked hidden", Run("show"));
            // With the cursor freed by hand, a look of 500 must leave yaw at 0.
            Cursor.lockState = CursorLockMode.None;
            Run("look 500 0");
            Assert.Equal(0f, Look.LocalYaw, 3);

            Run("tap leftButton");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // Once a click captures the cursor, a look of 100 must turn yaw by about 8°, or 0.08°
            // per unit. At that rate the earlier look of 2000 would give 160°, well past the 45°
            // clamp.
            Run("look 100 0");
            Assert.InRange(Look.LocalYaw, 7.9f, 8.1f);

            Run("tap escape");
            Assert.Contains("cursor None visible", Run("show"));
            // While paused after escape, a click must leave the cursor unlocked.
            Run("tap leftButton");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        [Fact]
        public void TheHookFliesToAReachableFaceHoldsAndReelsThePlayerInAlongTheDrawnRope()
        {
            StartLevel();
            // A reticle made while no grapple is about follows the one it is handed later.
            GameObject player = Player.gameObject;
            // Deactivating the player keeps the grapple from being found while the spare reticle
            // is built with the spare dot as its only graphic. After SetGrapple, that dot's colour
            // must match the main reticle's.
            player.SetActive(false);
            Image spareDot = new GameObject("SpareDot", typeof(Image)).GetComponent<Image>();
            var spare = new GameObject("SpareReticle").AddComponent<GrappleReticleUI>().Set("reticleGraphics", new Graphic[] { spareDot });
            player.SetActive(true);
            spare.SetGrapple(Grapple);

            Drift(new Vector3(-3f, 0.5f, 4.5f), Quaternion.Euler(0f, -90f, 0f), Vector3.zero);
            Run("wait 0.2");
            Assert.Contains("DistanceLabel: 3.5 m", Run("show"));
            Assert.True(GameObject.Find("ReachabilityIndicator").GetComponent<Image>().enabled);
            // Reticle colours are checked by channel ranges. A valid target must be red above 0.9,
            // green under 0.6 and blue under 0.3. Attached (below) must be blue above 0.9 and red
            // under 0.3. Out of range must be red above 0.9 and green under 0.3.
            Assert.True(ReticleColour.r > 0.9f && ReticleColour.g < 0.6f && ReticleColour.b < 0.3f, "valid target colour " + ReticleColour);
            Assert.Equal(ReticleColour, spareDot.color);

            Run("tap leftButton");
            Assert.Contains("grapple in flight", Run("show"));
            Run("wait 0.3");
            Assert.Contains("grapple attached", Run("show"));
            // An anchor at x = -7 with a normal within 1° of +x means the hook held the platform's
            // +x face.
            Assert.InRange(Grapple.AnchorPoint.x, -7.01f, -6.99f);
            Assert.True(Vector3.Angle(Grapple.AnchorNormal, Vector3.right) < 1f);
            Assert.InRange(Grapple.RopeLength, 3.3f, 3.7f);

            var rope = Player.GetComponentInChildren<LineRenderer>();
            Assert.True(rope.enabled);
            // The rope needs at least 8 points, the first within 0.05 of the hook origin and the
            // last within 0.1 of the anchor.
            Assert.True(rope.positionCount >= 8);
            Assert.True(Vector3.Distance(rope.GetPosition(0), Grapple.HookOrigin.position) < 0.05f);
            Assert.True(Vector3.Distance(rope.GetPosition(rope.positionCount - 1), Grapple.AnchorPoint) < 0.1f);

            // Holding the button for 0.5 s must reel the rope from about 3.5 m to 2.0 m and move
            // the player toward the anchor along -x.
            Run("press leftButton", "wait 0.5");
            Assert.InRange(Grapple.RopeLength, 1.99f, 2.01f);
            Assert.True(Player.Velocity.x < -0.1f, "pulled toward the anchor: " + Player.Velocity);
            Assert.Contains("DistanceLabel: 2.0 m", Run("show"));
            Assert.True(ReticleColour.b > 0.9f && ReticleColour.r < 0.3f, "attached colour " + ReticleColour);

            // A wall moved across the reeling rope leaves the rope on its line, not pulled toward the world origin.
            Vector3 start = rope.GetPosition(0), line = rope.GetPosition(rope.positionCount - 1) - start;
            // The wall is moved to the rope's midpoint. After 0.02 s every rope point's offset
            // from the start, projected onto the plane normal to the start-to-end line, must be
            // shorter than 0.5.
            GameObject.Find("MagneticWall_1").transform.position = start + line * 0.5f;
            Run("wait 0.02");
            for (int i = 0; i < rope.positionCount; i++)
                Assert.True(Vector3.ProjectOnPlane(rope.GetPosition(i) - start, line).magnitude < 0.5f, "rope point " + rope.GetPosition(i));

            // Fired from beside a wall, the hook starts inside it and holds nothing, least of all the world origin.
            StartLevel();
            // The player is at x = -1.2, facing -x, and the failure message prints whatever anchor
            // was held.
            Drift(new Vector3(-1.2f, 1.5f, 0f), Quaternion.Euler(0f, -90f, 0f), Vector3.zero);
            Run("wait 0.1", "tap leftButton", "wait 0.3");
            Assert.False(Grapple.IsAttached, "held at " + Grapple.AnchorPoint);
        }

        [Fact]
        public void TheRightButtonPaysOutTheRopeAndGRecallsTheHook()
        {
            StartLevel();
            HookTheFacesPlatformSide();
            // Paying out for 0.5 s must lengthen the rope past 5.5 m and move the player along +x,
            // away from the anchor at x = -7.
            Run("press rightButton", "wait 0.5");
            Assert.True(Grapple.RopeLength > 5.5f, "rope " + Grapple.RopeLength);
            Assert.True(Player.Velocity.x > 0.1f, "pushed away from the anchor: " + Player.Velocity);

            // After g the grapple must show retracting at once and idle within 0.5 s, with no
            // notification and the rope's LineRenderer disabled.
            Run("release rightButton", "tap g");
            Assert.Contains("grapple retracting", Run("show"));
            Run("wait 0.5");
            string screen = Run("show");
            Assert.Contains("grapple idle", screen);
            Assert.DoesNotContain("NotificationText", screen);
            Assert.False(Player.GetComponentInChildren<LineRenderer>().enabled);
        }

        [Fact]
        public void AHookFiredOutOfRangeComesBackAndNotifiesUnlessRecalled()
        {
            // The loop runs once without and once with a recall right after firing, and only the
            // unrecalled miss must raise a NotificationText. notificationChance is set to 1 before
            // each run.
            foreach (bool recall in new[] { false, true })
            {
                StartLevel();
                OrbitalShiftCorporateFeedback.Instance.Set("notificationChance", 1f);
                // x = 10 is 13 m further along x than the hook pose at x = -3, so the label reads
                // 3.5 + 13 = 16.5 m. That is out of range, so the reachability indicator must be
                // off.
                Drift(new Vector3(10f, 0.5f, 4.5f), Quaternion.Euler(0f, -90f, 0f), Vector3.zero);
                Run("wait 0.2");
                Assert.Contains("DistanceLabel: 16.5 m", Run("show"));
                Assert.False(GameObject.Find("ReachabilityIndicator").GetComponent<Image>().enabled);
                Assert.True(ReticleColour.r > 0.9f && ReticleColour.g < 0.3f, "out-of-range colour " + ReticleColour);

                Run("tap leftButton");
                if (recall) Run("tap g");
                // In both runs, 1.2 s after firing the grapple must be idle and unattached.
                Run("wait 1.2");
                string screen = Run("show");
                Assert.Contains("grapple idle", screen);
                Assert.False(Grapple.IsAttached);
                if (recall) Assert.DoesNotContain("NotificationText", screen);
                else Assert.Contains("NotificationText", screen);
            }
        }
    }
}
