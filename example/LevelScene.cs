/*
 * Builds a level scene in code. BuildLevel creates the audio manager, event system, level manager
 * and light, then the row of platforms, the wall, the face-rule platform and the repair stations.
 * Last it builds the player, whose grapple is passed to BuildHud. Platform, Station and Part are
 * small builders. BuildPlayer adds every player component first and then connects them through Set
 * calls, picking one of two surface traversal sets by Boots. Each box built by Platform goes on
 * layer 6, and every mask handed to the grapple and to the surface components is built from that
 * layer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace OrbitalShift.Example
{
    public static partial class OrbitalShiftScenes
    {
        /// <summary>
        /// Layer index for every magnetic box. The masks built from it (1 &lt;&lt; 6 = 64) go to
        /// the grapple and to both traversal sets, so the boxes and the masks must use the same
        /// value.
        /// </summary>
        const int MagneticLayer = 6;
        // Platforms sit one hop (well inside the grapple's 15 m) apart along +z; their tops are at y = 0.
        const float Hop = 9f;

        /// <summary>
        /// Level_0N: the start platform, N - 1 magnetic platforms and the finish platform in a row, one repair station
        /// beside the spawn point of each platform before the finish, a magnetic wall touching the start platform
        /// (bouncy: ImpactSurface), a side platform whose faces are coloured by its face rules; the player rig and the HUD.
        /// </summary>
        static void BuildLevel(int number)
        {
            BuildAudioManager();
            // The EventSystem with the input-system UI module feeds pointer input to the HUD;
            // Commands.Drag also builds its pointer data on EventSystem.current.
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            new GameObject("OrbitalShiftLevelManager", typeof(OrbitalShiftLevelManager));
            Light sun = new GameObject("Directional Light", typeof(Light)).GetComponent<Light>();
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // Start and finish take boots and grapple on their top face only.
            var topOnly = new[] { Face(Vector3.up, true, true) };
            Platform("StartPlatform_TopOnly", new Vector3(0f, -0.5f, 0f), new Vector3(4f, 1f, 4f), topOnly);
            // For number = 3: start at z 0, MagneticPlatform_1 at 9, MagneticPlatform_2 at 18,
            // finish at 27. Middle platforms pass null rules, so every one of their faces counts.
            for (int k = 1; k < number; k++)
                Platform("MagneticPlatform_" + k, new Vector3(0f, -0.5f, k * Hop), new Vector3(4f, 1f, 4f), null);
            // The finish is 6 by 6, wider than the 4 by 4 platforms before it.
            Platform("FinishPlatform_TopOnly", new Vector3(0f, -0.5f, number * Hop), new Vector3(6f, 1f, 6f), topOnly);

            // A wall standing on the start platform's left edge: the boots can walk from the top onto it.
            Platform("MagneticWall_1", new Vector3(-2.25f, 1.5f, 0f), new Vector3(0.5f, 4f, 4f), null).AddComponent<ImpactSurface>();
            // Top for the boots, sides for the grapple only, bottom dead: coloured face by face.
            GameObject faces = Platform("MagneticPlatform_Faces", new Vector3(-9f, 1f, Hop * 0.5f), new Vector3(4f, 1f, 4f), new[]
            {
                Face(Vector3.up, true, true), Face(Vector3.right, false, true), Face(Vector3.left, false, true),
                Face(Vector3.forward, false, true), Face(Vector3.back, false, true)
            });
            // The faces platform is centred between the start and the first hop at z 4.5, with its
            // top at y 1.5. Its mesh has six submeshes, one for each side of the box.
            faces.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "MagneticFaceCube", subMeshCount = 6 };
            faces.AddComponent<MeshRenderer>();
            // Three materials cover the three kinds of face the rules above produce: neither,
            // boots and grapple, or grapple only.
            faces.AddComponent<MagneticSurfaceFaceVisuals>().SetMaterials(
                new Material("MagneticNeutral"), new Material("MagneticBoots"), new Material("MagneticGrappleOnly"));

            // Station k is beside platform k - 1 at z = (k - 1) * 9 - 0.5; for number = 3 that
            // gives z -0.5, 8.5 and 17.5, so the finish gets none. A centre y of 0.6 with height
            // 1.2 rests each station on its platform's top.
            for (int k = 1; k <= number; k++)
                Station(k, new Vector3(1.3f, 0.6f, (k - 1) * Hop - 0.5f));

            // The player root at y 1.05 with the 1.8 m capsule centred on it puts the capsule's
            // bottom 0.15 above the start top. BuildPlayer runs first because BuildHud needs its
            // grapple.
            BuildHud(BuildPlayer(new Vector3(0f, 1.05f, 0f)));
        }

        /// <summary>
        /// localNormal is in the box's local space.
        /// </summary>
        static MagneticSurface.MagneticFaceRule Face(Vector3 normal, bool boots, bool grapple) =>
            new MagneticSurface.MagneticFaceRule { localNormal = normal, supportsMagneticBoots = boots, supportsGrapple = grapple };

        /// <summary>A magnetic box on layer 6; with face rules only the listed faces count.</summary>
        static GameObject Platform(string name, Vector3 centre, Vector3 size, MagneticSurface.MagneticFaceRule[] rules)
        {
            var box = new GameObject(name, typeof(BoxCollider), typeof(MagneticSurface)) { layer = MagneticLayer };
            box.transform.position = centre;
            // The collider size is the full extent, so (4, 1, 4) centred at y -0.5 spans y -1 to
            // 0.
            box.GetComponent<BoxCollider>().size = size;
            // Null rules skip the face-rule setup. Otherwise the rules are copied into a new List,
            // so later changes to the array don't reach the surface.
            if (rules != null)
                box.GetComponent<MagneticSurface>().Set("useFaceRules", true).Set("faceRules", new List<MagneticSurface.MagneticFaceRule>(rules));
            return box;
        }

        static void Station(int k, Vector3 position)
        {
            var station = new GameObject("Repair_Station_" + k, typeof(BoxCollider), typeof(RepairStation));
            station.transform.position = position;
            // A collider 1.2 high reaches 0.6 above its centre, so the sparks at 0.7 sit 0.1 above
            // the station's top.
            station.GetComponent<BoxCollider>().size = new Vector3(0.8f, 1.2f, 0.8f);
            GameObject sparks = SceneKit.Child(station.transform, "RepairStationSparkEffect", typeof(ParticleSystem), typeof(Light), typeof(RepairStationSparkEffect));
            sparks.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            sparks.GetComponent<RepairStationSparkEffect>().Set("sparks", sparks.GetComponent<ParticleSystem>()).Set("flickerLight", sparks.GetComponent<Light>());
        }

        /// <summary>The player rig as its prefab holds it: the free-flight set, look and aim, the grapple and either the
        /// traversal set or (Boots) the magnetic boots set, the cat model and the weapon aim rig.</summary>
        static MagneticGrapple BuildPlayer(Vector3 position)
        {
            var player = new GameObject("Player");
            Transform root = player.transform;
            root.position = position;
            // The camera and audio listener ride on the pivot 0.6 above the root, and the look
            // controller turns this pivot.
            Transform pivot = Part(root, "CameraPivot", new Vector3(0f, 0.6f, 0f), typeof(Camera), typeof(AudioListener));
            var capsule = Part(root, "CollisionCapsule", Vector3.zero, typeof(CapsuleCollider)).GetComponent<CapsuleCollider>();
            capsule.radius = 0.35f;
            capsule.height = 1.8f;
            // Direction 1 is the Y axis, so the capsule stands upright.
            capsule.direction = 1;
            Transform gun = Part(root, "GrappleGun", new Vector3(0.28f, 0.3f, 0.3f));
            Transform muzzle = Part(gun, "Muzzle", new Vector3(0f, 0f, 0.3f));
            Transform socket = Part(gun, "RopeSocket", new Vector3(0f, 0f, 0.2f));
            var rope = Part(root, "GrappleRope", Vector3.zero, typeof(LineRenderer)).GetComponent<LineRenderer>();
            // The model hangs 0.9 below the root, half the capsule height, so it stands at the
            // capsule's bottom.
            Transform model = Part(root, "CatModel", new Vector3(0f, -0.9f, 0f), typeof(Animator));
            foreach (string part in new[] { "Body", "Helmet", "Visor", "Neck_Seal" })
                Part(model, part, Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));

            // The hook comes from UnityHost.CreatePrefab, and its paw visual is attached before
            // the grapple receives it as hookProjectilePrefab.
            GameObject hook = UnityHost.CreatePrefab("MagneticHookProjectile", typeof(MagneticHookProjectile));
            Transform paw = Part(hook.transform, "MagneticPaw_Visual", Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
            hook.GetComponent<MagneticHookProjectile>().Set("visualRoot", paw);

            // All components are added before any Set, because the references cross: motor and
            // solver both need the rotation motor, while the grapple needs the motor and the look
            // controller.
            var motor = player.AddComponent<SpaceflightMotor>();
            var rotation = player.AddComponent<SpaceflightRotationMotor>();
            var solver = player.AddComponent<SpaceflightCollisionSolver>();
            var attitude = player.AddComponent<SpaceflightAttitudeController>();
            var look = player.AddComponent<FirstPersonLookController>();
            var body = player.AddComponent<FirstPersonAimBodyController>();
            var grapple = player.AddComponent<MagneticGrapple>();
            motor.Set("lookController", look).Set("collisionSolver", solver).Set("rotationMotor", rotation);
            solver.Set("collisionCapsule", capsule).Set("rotationMotor", rotation);
            attitude.Set("rotationMotor", rotation);
            look.Set("cameraPivot", pivot);
            body.Set("lookController", look).Set("rotationMotor", rotation).Set("grapple", grapple);
            grapple.Set("spaceflightMotor", motor).Set("lookController", look).Set("ropeRenderer", rope)
                .Set("hookProjectilePrefab", hook.GetComponent<MagneticHookProjectile>())
                .Set("muzzle", muzzle).Set("hookOrigin", socket).Set("grappleMask", (LayerMask)(1 << MagneticLayer));

            // Holds whichever controller Boots selects, for the animation driver below.
            MonoBehaviour traversal;
            if (Boots)
            {
                var boots = player.AddComponent<MagneticBootsController>();
                var edgeGuard = player.AddComponent<SurfaceEdgeGuard>();
                var detector = player.AddComponent<SurfaceContactDetector>();
                boots.Set("magneticGrapple", grapple).Set("spaceflightMotor", motor).Set("rotationMotor", rotation)
                    .Set("attitudeController", attitude).Set("lookController", look).Set("collisionSolver", solver)
                    .Set("surfaceEdgeGuard", edgeGuard).Set("collisionCapsule", capsule).Set("magneticSurfaceMask", (LayerMask)(1 << MagneticLayer));
                edgeGuard.SetDetector(detector);
                detector.Set("collisionCapsule", capsule).Set("lookController", look).Set("magneticSurfaceMask", (LayerMask)(1 << MagneticLayer));
                // The aim body gets the boots controller under 'bootsController' here and the
                // traversal controller under 'traversal' in the other branch.
                body.Set("bootsController", boots);
                traversal = boots;
            }
            else
            {
                // This set spreads surface work over geometry, sensor, edge guard, movement,
                // planner and docking components. The controller receives all of them, and the
                // capsule geometry is shared by the sensor, planner, docking motor and controller.
                var controller = player.AddComponent<MagneticTraversalController>();
                var geometry = player.AddComponent<CapsuleGeometry>();
                var sensor = player.AddComponent<MagneticSurfaceSensor>();
                var edgeGuard = player.AddComponent<MagneticEdgeGuard>();
                var movement = player.AddComponent<SurfaceMovementMotor>();
                var planner = player.AddComponent<SurfaceTransitionPlanner>();
                var docking = player.AddComponent<MagneticDockingMotor>();
                geometry.Set("capsule", capsule);
                sensor.Set("capsuleGeometry", geometry).Set("magneticSurfaceMask", (LayerMask)(1 << MagneticLayer));
                movement.Set("lookController", look);
                planner.Set("capsuleGeometry", geometry);
                docking.Set("spaceflightMotor", motor).Set("rotationMotor", rotation).Set("capsuleGeometry", geometry).Set("lookController", look);
                controller.Set("magneticGrapple", grapple).Set("spaceflightMotor", motor).Set("rotationMotor", rotation)
                    .Set("attitudeController", attitude).Set("lookController", look).Set("collisionSolver", solver)
                    .Set("capsuleGeometry", geometry).Set("surfaceSensor", sensor).Set("edgeGuard", edgeGuard)
                    .Set("movementMotor", movement).Set("transitionPlanner", planner).Set("dockingMotor", docking);
                body.Set("traversal", controller);
                traversal = controller;
            }

            // The field name switches with Boots, matching the keys the aim body used above.
            player.AddComponent<CatCharacterAnimationDriver>().Set("animator", model.GetComponent<Animator>())
                .Set(Boots ? "bootsController" : "traversal", traversal).Set("grapple", grapple);
            player.AddComponent<CatWeaponAimRig>().SetReferences(gun, muzzle, pivot);
            return grapple;
        }

        /// <summary>
        /// Creates a child with the given components at a local offset; it also builds the hook's
        /// paw under the hook object.
        /// </summary>
        static Transform Part(Transform parent, string name, Vector3 localPosition, params Type[] components)
        {
            Transform part = SceneKit.Child(parent, name, components).transform;
            part.localPosition = localPosition;
            return part;
        }
    }
}
