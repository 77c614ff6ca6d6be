/*
 * Game-side types that reflection rules write into: an enum, a plain Cue with text and time, and
 * the Brain component holding enum, float, Vector2, list and array members.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OmniReplacer.Tests
{
    public enum Mood { Calm, Angry }

    public class Cue
    {
        public string text;
        public float time;
    }

    /// <summary>A game component for the rules that reach members by reflection.</summary>
    public class Brain : MonoBehaviour
    {
        public Mood mood;
        public float speed = 1f;
        public Vector2 aim;
        /// <summary>
        /// Three cues with rising times 0, 0.5 and 1, which the list rules index, insert into,
        /// remove from or replace.
        /// </summary>
        public List<Cue> cues = new List<Cue> { new Cue { text = "a", time = 0f }, new Cue { text = "b", time = 0.5f }, new Cue { text = "c", time = 1f } };
        public Cue[] marks = { new Cue { text = "x", time = 0f }, new Cue { text = "y", time = 2f } };
    }
}
