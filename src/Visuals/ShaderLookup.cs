using System.Collections.Generic;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// Finds the first of several shaders that the running game ships.
    /// </summary>
    internal static class ShaderLookup
    {
        /// <summary>
        /// Candidates are tried in the order given; the first one found is used, and the outcome
        /// is logged once per purpose.
        /// </summary>
        internal static Shader Find(string purpose, params string[] candidates)
        {
            foreach (string name in candidates)
            {
                // Shader.Find only finds shaders that are part of the running build.
                Shader shader = Shader.Find(name);
                if (shader == null)
                {
                    continue;
                }

                // Add returns false after the first call for a purpose, so later lookups for it
                // are never logged, whatever their outcome.
                if (Logged.Add(purpose))
                {
                    Jotunn.Logger.LogInfo(purpose + ": using shader '" + name + "'.");
                }
                return shader;
            }

            if (Logged.Add(purpose))
            {
                Jotunn.Logger.LogWarning(purpose + ": none of [" + string.Join(", ", candidates) + "] survived the build.");
            }
            // Null when no candidate is found, including when none are given; callers must handle
            // it.
            return null;
        }

        private static readonly HashSet<string> Logged = new HashSet<string>();
    }
}
