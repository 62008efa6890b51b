/*
 * Exercises docking on Level_01's start platform in traversal and boots modes, chosen by the flag
 * passed to Start. HookTheStartPlatform shoots the grapple straight down. The other checks build
 * on that: walking to the edge, pushing off with Space, and walking onto a touching wall. Further
 * tests cover the per-face rules that decide where the hook holds and the boots dock, and the
 * materials that colour each face by those rules. State is read both from the text Run returns and
 * from components found in the scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OrbitalShift.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OrbitalShift.Tests
{
    public sealed class SurfaceTests : Game
    {
        /// <summary>
        /// Looked up on each access, so after a new Start both refer to the newly loaded level.
        /// </summary>
        static SpaceflightMotor Player => Object.FindFirstObjectByType<SpaceflightMotor>();
        static MagneticGrapple Grapple => Object.FindFirstObjectByType<MagneticGrapple>();

        /// <summary>Level_01 with the player hooked to the start platform's top right below it (look 80° down, one shot).</summary>
        void HookTheStartPlatform(bool boots)
        {
            Start("Level_01", boots);
            // A look delta of -1000 goes far past the pitch limit, so the view ends at its lowest
            // angle. The 1.5 s wait gives the hook time to land and the player time to dock.
            Run("look 0 -1000", "tap leftButton", "wait 1.5");
        }

        /// <summary>Docks on the start platform, walks forward to its edge, looks up and pushes off with Space.</summary>
        void DockWalkToTheEdgeAndPushOff(bool boots, string docked, string released)
        {
            HookTheStartPlatform(boots);
            Assert.Contains(docked + " grapple idle", Run("show"));
            // Once docked, the player stands on the top at a height between 0.95 and 1.01, with
            // its up within 1° of world up.
            Assert.InRange(Player.transform.position.y, 0.95f, 1.01f);
            Assert.True(Vector3.Angle(Player.transform.up, Vector3.up) < 1f);

            // Holding W first builds forward speed. About 1.8 s in, the player must have stopped
            // at the edge with z between 1 and 2, still at top height, rather than walking off.
            Run("press w", "wait 0.3");
            Assert.True(Player.Velocity.z > 1f, "walking " + Player.Velocity);
            Run("wait 1.5");
            Assert.True(Player.Velocity.magnitude < 0.01f, "stopped at the edge " + Player.Velocity);
            Assert.InRange(Player.transform.position.z, 1f, 2f);
            Assert.InRange(Player.transform.position.y, 0.95f, 1.01f);

            // Looking up with a large positive delta before Space makes the push follow the view,
            // so both vertical speed and height rise.
            Run("release w", "look 0 3000", "tap space", "wait 0.5");
            Assert.Contains(released, Run("show"));
            Assert.True(Player.Velocity.y > 0.3f, "pushed off along the view " + Player.Velocity);
            Assert.True(Player.transform.position.y > 1.1f);
        }

        [Fact]
        public void TraversalDocksOnTheHookedTopWalksToTheEdgeAndSpaceReleases()
        {
            DockWalkToTheEdgeAndPushOff(false, "traversal Attached", "traversal FreeFlight");
        }

        [Fact]
        public void BootsDockOnTheHookedTopWalkToTheEdgeAndSpaceReleases()
        {
            DockWalkToTheEdgeAndPushOff(true, "boots docked", "boots undocked");

            // With change logging on, the contact detector reports the support it loses at a push-off.
            HookTheStartPlatform(true);
            // With the field switched on by name, the push-off's log line must appear in the
            // returned text.
            Object.FindFirstObjectByType<SurfaceContactDetector>().Set("logSurfaceChanges", true);
            Assert.Contains("[SurfaceContactDetector] Current: None;", Run("look 0 3000", "tap space", "wait 1"));
        }

        [Theory]
        [InlineData(false, "traversal Attached")]
        [InlineData(true, "boots docked")]
        public void WalkingIntoTheTouchingWallCarriesThePlayerOntoIt(bool boots, string docked)
        {
            HookTheStartPlatform(boots);
            // Pressing A walks toward -x into the wall. After one second the player's up is within
            // 2° of +x and its x lies between -1.1 and -0.95, so it stands on the wall rather than
            // the top.
            Run("press a", "wait 1");
            Assert.Contains(docked, Run("show"));
            Assert.True(Vector3.Angle(Player.transform.up, Vector3.right) < 2f, "standing on the wall " + Player.transform.up);
            Assert.InRange(Player.transform.position.x, -1.1f, -0.95f);
        }

        [Fact]
        public void FaceRulesLetTheHookHoldGrappleFacesButTheBootsDockOnlyOnBootFaces()
        {
            // The grapple-only +x side holds the hook; nothing docks there.
            Start("Level_01");
            Run("wait 0.1");
            // Yaw -90° aims along -x from x = -3, toward that side. The player stays in free
            // flight even though the hook is attached.
            Player.transform.SetPositionAndRotation(new Vector3(-3f, 0.5f, 4.5f), Quaternion.Euler(0f, -90f, 0f));
            Run("tap leftButton", "wait 1");
            Assert.Contains("traversal FreeFlight grapple attached", Run("show"));
            Assert.False(Grapple.AnchorSupportsBoots);

            // The bottom allows nothing: aimed at, it is no target, and a hook sent there comes back.
            Start("Level_01");
            Run("wait 0.1");
            // Pitch -89° from below looks almost straight up at the bottom face. The aim ray hits,
            // but CanAttachToAim is false.
            Player.transform.SetPositionAndRotation(new Vector3(-9f, -3f, 4.5f), Quaternion.Euler(-89f, 0f, 0f));
            Run("wait 0.1");
            Assert.True(Grapple.HasAimHit);
            Assert.False(Grapple.CanAttachToAim);
            // Fired anyway, the hook is not attached after 0.1 s, and after another 0.5 s the
            // grapple is idle again.
            Run("tap leftButton", "wait 0.1");
            Assert.False(Grapple.IsAttached);
            Run("wait 0.5");
            Assert.Contains("traversal FreeFlight grapple idle", Run("show"));
        }

        [Fact]
        public void FaceVisualsColourEachFaceByItsRuleAndAgainAfterTheRulesChange()
        {
            Start("Level_01");
            GameObject faces = GameObject.Find("MagneticPlatform_Faces");
            var renderer = faces.GetComponent<MeshRenderer>();
            string[] Materials() => renderer.sharedMaterials.Select(m => m == null ? "none" : m.name).ToArray();
            // Submesh order +X, -X, +Y, -Y, +Z, -Z.
            Assert.Equal(new[] { "MagneticGrappleOnly", "MagneticGrappleOnly", "MagneticBoots", "MagneticNeutral", "MagneticGrappleOnly", "MagneticGrappleOnly" }, Materials());

            // Only -Y and +Z get rules now, and each face without a rule turns neutral, including
            // the top that was boots. -Y allows both boots and grapple and is coloured as boots,
            // so boots takes precedence.
            faces.GetComponent<MagneticSurface>().Set("faceRules", new List<MagneticSurface.MagneticFaceRule>
            {
                new MagneticSurface.MagneticFaceRule { localNormal = Vector3.down, supportsMagneticBoots = true, supportsGrapple = true },
                new MagneticSurface.MagneticFaceRule { localNormal = Vector3.forward, supportsMagneticBoots = false, supportsGrapple = true }
            });
            var visuals = faces.GetComponent<MagneticSurfaceFaceVisuals>();
            visuals.ApplyFaceMaterials();
            Assert.Equal(new[] { "MagneticNeutral", "MagneticNeutral", "MagneticNeutral", "MagneticBoots", "MagneticGrappleOnly", "MagneticNeutral" }, Materials());

            // A mesh without one submesh per face is left as it is, with a warning.
            faces.GetComponent<MeshFilter>().sharedMesh.subMeshCount = 1;
            faces.GetComponent<MagneticSurface>().Set("useFaceRules", false);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // The warning is captured from Console.Out through a StringWriter. The finally block
            // puts the console back even if the call throws.
            Console.SetOut(log);
            try { visuals.ApplyFaceMaterials(); }
            finally { Console.SetOut(console); }
            Assert.Contains("six-submesh", log.ToString());
            // Slot 0 keeps the MagneticNeutral it had before, showing the single-submesh mesh was
            // left untouched.
            Assert.Equal("MagneticNeutral", Materials()[0]);
        }
    }
}
