/*
 * The game's part: a small demo scene whose objects are the targets that the examples in the
 * generated ColorizedInk.json name, one of each kind the plugin handles, and two small game
 * components: SubtitledAudioSource, with a list of subtitle lines, and ScoreCounter, which writes the
 * HUD's score when Space is down. Build runs again for each "spawn", as a game spawns objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public class SubtitleLine
    {
        public string subtitle;
        public float time;
    }

    public class Subtitles
    {
        public List<SubtitleLine> lines = new List<SubtitleLine>();
    }

    public class SubtitledAudioSource : MonoBehaviour
    {
        public Subtitles subtitles = new Subtitles();
    }

    public class ScoreCounter : MonoBehaviour
    {
        private int _score;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space)) GetComponent<Text>().text = "Score: " + ++_score;
        }
    }

    public static class DemoScene
    {
        public static void Build()
        {
            var ui = new GameObject("PlayerUI", typeof(Image));
            Child(ui, "HUD", typeof(Text), typeof(ScoreCounter)).GetComponent<Text>().text = "Score: 0";

            var cubes = Child(Child(new GameObject("Level1"), "Props"), "Cubes");
            for (int i = 1; i <= 60; i++) MeshObject(Child(cubes, "Cube " + i), "Cube");
            Child(new GameObject("Boss"), "Body", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterials = new[] { StandardMaterial("BossMat") };

            new GameObject("Enemy_01", typeof(SpriteRenderer));
            new GameObject("EnemyBoss", typeof(SpriteRenderer));
            var explosion = new GameObject("Explosion", typeof(ParticleSystem));
            explosion.GetComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Particles/Standard Unlit")) { name = "SparkMat" } };
            new GameObject("Sun", typeof(Light));
            new GameObject("Pickup", typeof(AudioSource));
            MeshObject(new GameObject("Weapon"), "Blade");
            new GameObject("Laser", typeof(LineRenderer));

            var source = new GameObject("SubtitleSource", typeof(AudioSource), typeof(SubtitledAudioSource)).GetComponent<SubtitledAudioSource>();
            for (int i = 0; i < 3; i++) source.subtitles.lines.Add(new SubtitleLine { subtitle = "Line " + i, time = i });
        }

        public static GameObject Child(GameObject parent, string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform);
            return go;
        }

        private static void MeshObject(GameObject go, string meshName)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = meshName };
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { StandardMaterial(go.name + "Mat") };
        }

        private static Material StandardMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };
    }
}
