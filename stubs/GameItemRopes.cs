// Stand-in for the game's ropes, vines and climbing aids.
using System.Collections.Generic;
using UnityEngine;

public class Rope : MonoBehaviour
{
    public bool isHelicopterRope, antigrav;
    public RopeAnchor attachedToAnchor;
    public RopeSpool spool;
    public List<RopeSegment> segments = new List<RopeSegment>();

    // Adds one climbable segment at the end of the rope.
    public RopeSegment AddSegment()
    {
        var go = new GameObject(name + " Segment " + segments.Count);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, -segments.Count, 0f);
        RopeSegment s = go.AddComponent<RopeSegment>();
        s.rope = this;
        segments.Add(s);
        return s;
    }
}

public class RopeAnchor : MonoBehaviour { }

public class RopeSegment : MonoBehaviour
{
    public Rope rope;
    public string displayName = "Rope";
    public string GetName() => displayName;

    public bool IsInteractible(Character interactor) =>
        rope != null && interactor != null && interactor.data != null && !interactor.data.dead && !interactor.data.isRopeClimbing;

    // Grabs the rope: the character climbs it.
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor)) return;
        interactor.data.isRopeClimbing = true;
        interactor.transform.position = transform.position;
    }
}

// A spool lays out a rope while its holder uses it.
public class RopeSpool : ItemComponent
{
    public Rope rope;
    public GameObject ropeInstance;
    public int maxSegments = 10;

    void Update()
    {
        if (item == null || item.itemState != ItemState.Held || !item.isUsingPrimary || ropeInstance != null) return;
        ropeInstance = new GameObject("Rope");
        ropeInstance.transform.position = transform.position;
        rope = ropeInstance.AddComponent<Rope>();
        rope.spool = this;
        rope.AddSegment();
    }

    void FixedUpdate()
    {
        if (rope != null && item != null && item.isUsingPrimary && rope.segments.Count < maxSegments) rope.AddSegment();
    }

    void ClearRope()
    {
        if (ropeInstance != null) Destroy(ropeInstance);
        ropeInstance = null;
        rope = null;
    }
}

// A rope roll: shows where its rope will hang while held, and throws it when used.
public class RopeTier : ItemComponent
{
    public RopeAnchor ropeAnchor;
    public Rope spawnedRope;

    void Update()
    {
        if (item == null || item.itemState != ItemState.Held) return;
        if (ropeAnchor == null) ropeAnchor = new GameObject("RopeAnchor").AddComponent<RopeAnchor>();
        ropeAnchor.transform.position = transform.position;
        item.overrideProgress = 1f;
        item.overrideForceProgress = true;
        if (item.isUsingPrimary && spawnedRope == null) SpawnRope();
    }

    public void SpawnRope()
    {
        spawnedRope = new GameObject("Rope").AddComponent<Rope>();
        spawnedRope.transform.position = ropeAnchor != null ? ropeAnchor.transform.position : transform.position;
        spawnedRope.attachedToAnchor = ropeAnchor;
        for (int i = 0; i < 5; i++) spawnedRope.AddSegment();
    }
}

public class RopeShooter : ItemComponent
{
    public float maxLength = 30f;
    public bool WillAttach(float distance) => distance <= maxLength;
}

public class VineShooter : ItemComponent
{
    public float maxLength = 30f;
    public bool WillAttach(float distance) => distance <= maxLength;
}

public class ClimbingSpikeComponent : ItemComponent { }
public class RescueHook : ItemComponent { }
public class TempleEntranceRope : MonoBehaviour { }
public class MagicBeanVine : MonoBehaviour { }
public class BerryVine : MonoBehaviour { }
public class SpawnedVine : MonoBehaviour { }
