/*
 * Plays the loader and the game for the plugin on the stand-ins in stubs/. It builds a small
 * scene (ground, a walking character with a first-person camera and two camera models), creates
 * the plugin as the loader does and calls Load, then reads standard input: each line is one frame,
 * or N frames when it starts with a number N, naming the keys held (KeyCode names),
 * "mouse:DX,DY" in pixels, "scroll:N" in wheel notches, or "respawn" to replace the character.
 * After each line it prints one status line. --new-input switches legacy Input off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BigWalkFlyCam;
using Stubs;
using UnityEngine;

/// <summary>The game's own character script: walks with W/A/S/D at 4 units a second.</summary>
class Walker : MonoBehaviour
{
    void Update()
    {
        Vector3 d = Vector3.zero;
        if (Engine.Held(KeyCode.W)) d += transform.forward;
        if (Engine.Held(KeyCode.S)) d -= transform.forward;
        if (Engine.Held(KeyCode.D)) d += transform.right;
        if (Engine.Held(KeyCode.A)) d -= transform.right;
        GetComponent<CharacterController>().Move(d.normalized * 4f * Time.unscaledDeltaTime);
    }
}

static class Program
{
    static GameObject _player;

    /// <summary>The character at the start point: controller, body, game script, camera with two models.</summary>
    static void Spawn()
    {
        _player = new GameObject("Player") { layer = 8 };
        _player.AddComponent<CharacterController>();
        Rigidbody rb = _player.AddComponent<Rigidbody>();
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        _player.AddComponent<Walker>();

        var camGo = new GameObject("MainCamera") { tag = "MainCamera" };
        camGo.transform.SetParent(_player.transform, false);
        camGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        camGo.AddComponent<Camera>().usePhysicalProperties = true;
        Model(camGo.transform, "ArmModel", 0.5f);
        Model(camGo.transform, "SeaSurface", 200f);
    }

    static void Model(Transform parent, string name, float size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<Renderer>().bounds = new Bounds(go.transform.position, new Vector3(size, 0.2f, size));
    }

    static void Main(string[] args)
    {
        if (args.Contains("--new-input")) Engine.LegacyInputEnabled = false;
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        Spawn();

        new Plugin().Load();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            int frames = 1;
            var held = new List<KeyCode>();
            Vector2 mouse = Vector2.zero;
            float scroll = 0f;
            foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (word == "respawn")
                {
                    UnityEngine.Object.Destroy(_player);
                    Spawn();
                }
                else if (word.StartsWith("mouse:"))
                {
                    float[] xy = word.Substring(6).Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    mouse = new Vector2(xy[0], xy[1]);
                }
                else if (word.StartsWith("scroll:")) scroll = float.Parse(word.Substring(7), CultureInfo.InvariantCulture);
                else if (int.TryParse(word, out int n)) frames = n;
                else if (Enum.TryParse(word, true, out KeyCode key)) held.Add(key);
                else Console.WriteLine("? " + word);
            }
            Engine.SetInput(held, mouse, scroll);
            for (int i = 0; i < frames; i++) Engine.RunFrame(1f / 60f);
            Console.WriteLine(Status());
        }
    }

    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:F2},{1:F2},{2:F2})", v.x, v.y, v.z);

    static string Status()
    {
        Camera cam = Camera.main;
        Transform ct = cam.transform;
        float pitch = ct.eulerAngles.x > 180f ? ct.eulerAngles.x - 360f : ct.eulerAngles.x;
        var rb = _player.GetComponent<Rigidbody>();
        string models = string.Join(" ", Enumerable.Range(0, ct.childCount).Select(i => ct.GetChild(i))
            .Select(t => t.gameObject.name + "=" + (t.GetComponent<Renderer>().enabled ? "on" : "off")));
        return string.Format(CultureInfo.InvariantCulture,
            "frame {0} cam {1} pitch {2:F1} yaw {3:F1} fov {4:F1} drawn {14:F1} physical {5} | player {6} | cursor {7} visible {8} | cc {9} rb kinematic {10} gravity {11} velocity {12} | {13}",
            Time.frameCount, V(ct.position), pitch, ct.eulerAngles.y, cam.fieldOfView, cam.usePhysicalProperties,
            V(_player.transform.position), Cursor.lockState, Cursor.visible,
            _player.GetComponent<CharacterController>().enabled ? "on" : "off", rb.isKinematic, rb.useGravity,
            V(rb.velocity), models, 2f * MathF.Atan(1f / cam.projectionMatrix.m11) * Mathf.Rad2Deg);
    }
}
