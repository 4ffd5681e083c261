// Stand-in for the engine's Instantiate: deep clone of a GameObject hierarchy (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject hierarchy in two passes: CloneTree first builds every GameObject and an
    /// empty component of each live non-Transform type, recording source-to-clone pairs in a map,
    /// and Serialization.CopyFields then copies each source component's fields into its clone,
    /// given that map. The root is flagged isBuilding while it is built and placed, and is cleared
    /// with a RefreshActive only when Engine.IsDeferring is false.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceComponent != null)
            {
                source = sourceComponent.gameObject;
            }
            if (source == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> sources = new List<Component>();
            GameObject root = CloneTree(source, null, map, sources);
            root.name = source.name + "(Clone)";
            foreach (Component c in sources)
            {
                Component clone = (Component)map[c];
                Serialization.CopyFields(c, clone, map, 0);
                // As after Unity's serialization round trip: null arrays, lists and strings come back empty.
                if (Serialization.IsScriptType(clone.GetType()))
                {
                    Serialization.FillDefaults(clone);
                }
            }

            Transform src = source.transform;
            Transform rt = root.transform;
            if (parent == null)
            {
                rt.localPos = src.position;
                rt.localRot = src.rotation;
                rt.localScl = src.localScale;
            }
            else if (worldPositionStays)
            {
                rt.localPos = src.position;
                rt.localRot = src.rotation;
                rt.localScl = src.lossyScale;
                rt.SetParent(parent, true);
            }
            else
            {
                rt.SetParent(parent, false);
            }
            if (position.HasValue)
            {
                rt.position = position.Value;
            }
            if (rotation.HasValue)
            {
                rt.rotation = rotation.Value;
            }

            if (!Engine.IsDeferring)
            {
                root.isBuilding = false;
                Engine.RefreshActive(root);
            }
            if (sourceComponent != null)
            {
                return map[sourceComponent];
            }
            return root;
        }

        static GameObject CloneTree(GameObject src, Transform parentClone, Dictionary<Object, Object> map, List<Component> sources)
        {
            GameObject go = new GameObject(src.name);
            if (parentClone == null)
            {
                go.isBuilding = true;
                Engine.RefreshActive(go);
            }
            else
            {
                go.tr.SetParent(parentClone, false);
            }
            go.selfActive = src.selfActive;
            go.layer = src.layer;
            go.tag = src.tag;
            go.isStatic = src.isStatic;
            Transform t = go.tr;
            t.localPos = src.tr.localPos;
            t.localRot = src.tr.localRot;
            t.localScl = src.tr.localScl;
            map[src] = go;
            map[src.tr] = t;
            foreach (Component c in src.components)
            {
                if (c.destroyed || c is Transform)
                {
                    continue;
                }
                Component clone = Engine.CreateComponent(go, c.GetType());
                map[c] = clone;
                sources.Add(c);
            }
            foreach (Transform child in src.tr.children)
            {
                CloneTree(child.owner, t, map, sources);
            }
            return go;
        }
    }
}
