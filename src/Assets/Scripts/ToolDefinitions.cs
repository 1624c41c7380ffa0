/*
 * Serializable tuning entry for one tool, edited in the Unity inspector. It holds the collection
 * radius, the per-use coin cap, timing, reach, and whether holding the use button repeats
 * collection. WantsUse turns the frame's button state into a use request.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    [Serializable]
    public struct ToolDefinition
    {
        [Tooltip("Tool equipped by this tuning entry.")]
        public ToolId id;
        [Tooltip("Name shown in the HUD.")]
        public string displayName;
        [Min(.05f)]
        [Tooltip("World-space collection radius per use.")]
        public float radius;
        [Min(1f)]
        [Tooltip("Maximum total coins per use, shared by loose coins and the pile. Independent of visual count.")]
        public int strength;
        [Min(.02f)]
        [InspectorName("Seconds Between Pickups")]
        [Tooltip("Collection cadence. Lower values collect faster.")]
        public float interval;
        [Min(.08f)]
        [InspectorName("Pickup Flight Seconds")]
        [Tooltip("Time a visible coin takes to reach the player. Lower values fly faster.")]
        public float flightDuration;
        [Min(.5f)]
        [Tooltip("Maximum distance at which this tool can collect.")]
        public float reach;
        [Tooltip("Collect repeatedly while the use button is held.")]
        public bool continuous;

        /// <summary>
        /// Hand, Shovel and Magnet count as continuous whatever the continuous field says; other
        /// tools follow the field.
        /// </summary>
        public bool UsesContinuousInput => id == ToolId.Hand || id == ToolId.Shovel ||
                                           id == ToolId.Magnet || continuous;

        /// <summary>
        /// Continuous tools fire on every frame the button is held, others only on the frame it was
        /// pressed. For example, a Shovel entry with continuous set to false still fires while
        /// held.
        /// </summary>
        public bool WantsUse(bool pressedThisFrame, bool held)
        {
            return UsesContinuousInput ? held : pressedThisFrame;
        }

        /// <summary>
        /// continuous defaults to true when the argument is omitted.
        /// </summary>
        public ToolDefinition(ToolId id, string displayName, float radius, int strength,
                              float interval, float flightDuration, float reach,
                              bool continuous = true)
        {
            this.id = id;
            this.displayName = displayName;
            this.radius = radius;
            this.strength = strength;
            this.interval = interval;
            this.flightDuration = flightDuration;
            this.reach = reach;
            this.continuous = continuous;
        }
    }
}
