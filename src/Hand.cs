/*
 * Runs one VR hand on every physics step. It reads the controller buttons from SteamVRInput, picks
 * the nearest grabbable body among the colliders touching the hand's trigger volume, and holds it
 * by adding a FixedJoint to attachPoint while the trigger stays down. With an empty hand, the
 * trigger casts a pointing ray, the menu button summons the toolbox, the touchpad traces a curved
 * teleport arc that fires when released, and the grip drags the camera rig. A held object gets use
 * messages, can be copied with the touchpad, or can be destroyed by holding the grip. The Ready
 * flags store last step's button state so that Down && Ready marks a press. The trigger callbacks
 * keep the candidate collider set, FixedUpdate chooses what to highlight, and Update draws it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valve.VR;

public class Hand : MonoBehaviour
{
    public Collider pokeCollider;
    public Rigidbody attachPoint;
    public Transform palm;
    public Transform laser;
    public Transform hitMarker;
    public Transform rideMarker;
    public Material highlightMaterial;
    public Material destroyMaterial;
    public ParticleSystem fireParticles;
    public GameObject tooltip;

    public float grabRange = 0.08f;
    public Vector3 pointingDirection = new Vector3(0, -1, 1);
    public float jointBreakForce = 100000;
    /// <summary>
    /// Parent anchors the hand can sit under. FixedUpdate rounds the static handPosValue onto an
    /// index into this list, so it needs at least one entry.
    /// </summary>
    public List<Transform> posAnchors = new List<Transform>();
    /// <summary>
    /// Degrees of rotation about the local right axis used to place the toolbox in front of the rig
    /// anchor.
    /// </summary>
    public float toolboxSummonAngle = 60;
    /// <summary>
    /// Teleport reach before scaling. Both it and teleportArcMin are multiplied by the rig's x
    /// scale, and a negative teleportArcMin pulls the arc's end below the hand.
    /// </summary>
    public float teleportArcLength = 5;
    public float teleportArcMin = -5;
    /// <summary>
    /// Number of samples for both the straight pointer line and the teleport arc. Samples run at
    /// i/count, so the straight line stops one step short of its hit point.
    /// </summary>
    public int teleportArcPosCount = 30;
    /// <summary>
    /// Speed multiplies time in the wiggle phase, and scale is the largest sideways offset, reached
    /// at the middle of the drawn line.
    /// </summary>
    public float teleportArcWiggleSpeed = 5;
    public float teleportArcWiggleScale = 1;

    /// <summary>
    /// Reused block that carries _RimOverride to the arc's LineRenderer on each step it is drawn.
    /// </summary>
    private MaterialPropertyBlock arcMatProps;
    /// <summary>
    /// Hand-local points filled by the pointing or teleport branch and drawn, then cleared, by the
    /// arc code later in FixedUpdate.
    /// </summary>
    private List<Vector3> arcPositions = new List<Vector3>();
    private float infinity = 10000;
    public SteamVR_RenderModel controllerModel;
    public Renderer handRenderer;
    public Animator handAnimator;
    public Animator handHintAnimator;

    private SteamVRInput input;
    /// <summary>
    /// FixedJoint on the held object that ties it to attachPoint. A non-null value means the hand
    /// is holding something.
    /// </summary>
    private FixedJoint joint;
    [System.NonSerialized]
    public GameObject grabTarget;
    public CameraRig cameraRig;
    private Rigidbody body;
    private SphereCollider palmCollider;
    /// <summary>
    /// Hand material saved before the hand is tinted with highlightMaterial while it holds a
    /// non-kinematic body. The start of the next FixedUpdate puts it back.
    /// </summary>
    private Material hiddenMat;
    private Remote remote;
    private TrainControlPanel controlPanel;
    /// <summary>
    /// Object chosen for highlighting in FixedUpdate and drawn in Update, together with its child
    /// renderers.
    /// </summary>
    private GameObject highlightedGameObject;
    private Renderer[] highlightedRenderers;
    private HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();
    /// <summary>
    /// Non-trigger colliders with rigidbodies now inside the hand's trigger, as filtered by
    /// OnTriggerEnter. They are the grab candidates.
    /// </summary>
    private HashSet<Collider> colliders = new HashSet<Collider>();

    /// <summary>
    /// Each Down field is the live button state. The matching Ready field is true when that button
    /// was up at the end of the last step.
    /// </summary>
    public bool triggerDown;
    public bool triggerReady;
    public bool touchpadDown;
    public bool touchpadReady;
    public bool menuButtonDown;
    public bool menuButtonReady;
    public bool gripDown;
    public bool gripReady;
    public bool grabbing;
    public bool pinching;
    public bool pointing;
    public bool firing;
    public bool dragging;
    /// <summary>
    /// Set when a secondary use empties the hand. It is ANDed with menuButtonDown every step, so it
    /// clears when the menu button is let go.
    /// </summary>
    public bool ejected;

    /// <summary>
    /// Armed while the touchpad aims at a valid spot. The teleport happens on the step when the
    /// touchpad is let go while this is still set.
    /// </summary>
    public bool teleporting;
    public bool teleportReady;
    public bool teleportPointing;
    public Vector3 teleportPos;

    /// <summary>
    /// Rideable to activate when the teleport lands. Null means plain ground.
    /// </summary>
    public Rideable teleportTarget;
    /// <summary>
    /// Seconds the grip must be held on a held object before it is destroyed. destroyTimer counts
    /// toward this value.
    /// </summary>
    private float destroyTime = 0.5f;
    private float destroyTimer;
    private SaveCamera saveCamera;

    private LineRenderer arcRenderer;

    /// <summary>
    /// Caches components and singletons, and registers this hand in MultiplayerManager.hands. It
    /// needs a SteamVRInput parent and a SphereCollider under palm.
    /// </summary>
    public virtual void Awake()
    {
        input = GetComponentInParent<SteamVRInput>();
        cameraRig = GetComponentInParent<CameraRig>();
        body = GetComponent<Rigidbody>();
        palmCollider = palm.GetComponentInChildren<SphereCollider>();
        remote = FindObjectOfType<Remote>();
        controlPanel = FindObjectOfType<TrainControlPanel>();
        saveCamera = FindObjectOfType<SaveCamera>();
        controllerModel = input.GetComponentInChildren<SteamVR_RenderModel>();
        MultiplayerManager.hands.Add(this);

        arcRenderer = GetComponent<LineRenderer>();
        if (arcRenderer)
        {
            // The block is created once and reused, so later steps only change its float and
            // reapply it.
            arcMatProps = new MaterialPropertyBlock();
            arcRenderer.SetPropertyBlock(arcMatProps);
        }

        if (rideMarker)
        {
            // The ride marker is kept across scene loads because it may be parented under objects
            // that change.
            Utils.DontDestroyOnLoad(rideMarker);

            var mf = rideMarker.GetComponentInChildren<MeshFilter>();
            if (mf)
            {
                // Marker height is taken from the mesh's z size minus 0.1, and later divides
                // viewHeight to scale the marker. For example, a z size of 2.1 gives 2, and a
                // viewHeight of 1.6 then gives a factor of 0.8.
                rideMarkerHeight = mf.mesh.bounds.size.z - 0.1f;
            }
        }
    }

    private float rideMarkerHeight = 1;

    private bool controllerModelHidden;

    public virtual void Update()
    {
        // The check repeats each frame until the controller model has any renderers. After that it
        // hides them once and never checks again.
        if (!controllerModelHidden && controllerModel && controllerModel.isActiveAndEnabled)
        {
            var renderers = controllerModel.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                controllerModelHidden = true;
                foreach (var r in renderers)
                {
                    r.enabled = false;
                }
            }
        }

        // Redraws the highlight every frame for whatever object FixedUpdate last chose.
        RenderHighlight(highlightedGameObject);
    }

    /// <summary>
    /// Runs in a fixed order: read buttons, re-anchor, reset transient visuals, search for a grab,
    /// run the held or free-hand branches, drag, store Ready flags, release, draw the arc, then
    /// blend the animator.
    /// </summary>
    public virtual void FixedUpdate()
    {
        triggerDown = input ? input.trigger : false;
        touchpadDown = input ? input.touchpad : false;
        menuButtonDown = input ? input.menu : false;
        gripDown = input ? input.grip : false;

        // Example: with 3 anchors and handPosValue 0.6, RoundToInt(2 × 0.6 = 1.2) gives 1, the
        // middle anchor. Reparenting resets the local pose only when the anchor changes.
        int posIndex = Mathf.RoundToInt((posAnchors.Count - 1) * handPosValue);
        var targetAnchor = posAnchors[posIndex];
        if (transform.parent != targetAnchor)
        {
            transform.parent = targetAnchor;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }

        // The Rideable the hand is riding inside, if any. It gates teleport targets, copying,
        // destruction and grabbing.
        var rideable = GetComponentInParent<Rideable>();

        if (laser)
        {
            float dist = 100;
            laser.localScale = new Vector3(laser.localScale.x, laser.localScale.y, dist);
        }

        // Markers and the arc are hidden at the start of each step and shown again only by the
        // branch that needs them this step.
        if (hitMarker && hitMarker.gameObject.activeInHierarchy)
        {
            hitMarker.gameObject.SetActive(false);
        }
        if (rideMarker && rideMarker.gameObject.active)
        {
            // The ride marker is detached from any rideAnchor it was parented to while
            // teleporting, then kept across loads again.
            rideMarker.parent = null;
            rideMarker.gameObject.SetActive(false);
            Utils.DontDestroyOnLoad(rideMarker);
        }
        if (arcRenderer && arcRenderer.enabled)
        {
            arcRenderer.enabled = false;
            arcPositions.Clear();
        }

        RaycastHit hitInfo = new RaycastHit();

        // Restores the hand's look and tooltip. The holding branch below may tint or hide them
        // again within the same step.
        handRenderer.enabled = true;
        if (hiddenMat)
        {
            handRenderer.sharedMaterial = hiddenMat;
        }
        if (tooltip)
        {
            tooltip.SetActive(true);
        }

        // Here pointing still holds last step's value, because it is reset only after this search.
        // So the first step after the trigger is released while pointing does not search.
        if (joint == null && !pointing)
        {
            pinching = false;
            grabbing = false;
            pokeCollider.enabled = false;

            float best = Mathf.Infinity;
            Rigidbody bestBody = null;
            Collider bestCollider = null;
            // Drops destroyed or deactivated colliders before the search.
            colliders.RemoveWhere(item => item == null || !item.gameObject.activeInHierarchy);

            var center = palmCollider.transform.position;
            // Sweeps a sphere the palm's size from two radii out along palm.right back across the
            // palm for 5 units, skipping the IgnoreGrab layer. Only the x component of the palm's
            // scale sets the radius.
            var radius = palmCollider.radius * palmCollider.transform.lossyScale.x;
            var hits = new List<RaycastHit>(Physics.SphereCastAll(center + palm.right * radius * 2, radius, -palm.right, 5, ~LayerMask.GetMask("IgnoreGrab")));

            // A candidate must be both in the trigger set and hit by the sweep. It needs a
            // rigidbody and no GrabbableIgnore, and the hit point closest to the palm wins.
            foreach (var collider in colliders)
            {
                var hit = hits.Find(h => h.collider == collider);
                if (hit.collider)
                {
                    var ignore = collider.GetComponent<GrabbableIgnore>();
                    var body = collider.attachedRigidbody;
                    if (body && !ignore)
                    {
                        var distance = (palm.position - hit.point).magnitude;
                        if (distance < best)
                        {
                            best = distance;
                            bestBody = body;
                            bestCollider = collider;
                        }
                    }
                }
            }

            if (bestBody)
            {
                // The tag "Pinch" chooses the pinch pose instead of the grab pose for the
                // animator.
                if (bestBody.tag == "Pinch")
                {
                    pinching = true;
                }
                else
                {
                    grabbing = true;
                }

                var bestSpawnable = bestBody.GetComponent<Spawnable>();
                var spawnable = GetComponentInParent<Spawnable>();
                // The Spawnable the hand sits inside is never highlighted, though it can still be
                // grabbed.
                if (!spawnable || spawnable != bestSpawnable)
                {
                    HighlightHit(bestBody, bestCollider);
                }
                // The trigger must be newly pressed, so holding it while moving over objects grabs
                // nothing.
                if (triggerDown && triggerReady)
                {
                    Grab(bestBody.gameObject, bestCollider);
                }
            }
            else
            {
                DehighlightHit();
            }
        }

        // These three flags are reset here and set again below from this step's input.
        pointing = false;
        firing = false;
        teleportPointing = false;

        if (joint == null)
        {
            grabTarget = null;

            // Trigger held with an empty hand means pointing. The poke collider turns on and any
            // grab pose is dropped.
            if (triggerDown)
            {
                pinching = false;
                grabbing = false;
                pointing = true;
                teleporting = false;
                pokeCollider.enabled = true;

                if (touchpadDown)
                {
                    firing = true;
                    if (fireParticles)
                    {
                        fireParticles.Play();
                    }
                }

                // Casts from attachPoint along its up axis. The hit fills arcPositions with a
                // straight line from the poke collider toward the hit point.
                if (Physics.Raycast(attachPoint.position, attachPoint.transform.up, out hitInfo))
                {
                    var pointA = transform.InverseTransformPoint(pokeCollider.transform.position);
                    var pointB = transform.InverseTransformPoint(hitInfo.point);
                    for (int j = 0; j < teleportArcPosCount; ++j)
                    {
                        arcPositions.Add(Vector3.Lerp(pointA, pointB, (float)j / teleportArcPosCount));
                    }

                    var hitSpawnable = hitInfo.transform.GetComponentInParent<Spawnable>();
                    var hitRideable = hitInfo.transform.GetComponentInParent<Rideable>();
                    // When not riding, previews where riding the Rideable under the ray would
                    // place the player.
                    if (!rideable && hitRideable && hitRideable.rideAnchor && rideMarker)
                    {
                        rideMarker.gameObject.SetActive(true);
                        rideMarker.position = hitRideable.rideAnchor.position;
                        rideMarker.rotation = hitRideable.rideAnchor.rotation;
                        rideMarker.localScale = Vector3.Scale(cameraRig.rideScale, hitRideable.rideAnchor.localScale);
                    }

                    if (touchpadDown)
                    {
                        // A touchpad press activates the pointed Spawnable, unless it is the
                        // Rideable being ridden.
                        if (hitSpawnable && hitSpawnable != rideable && touchpadReady)
                        {
                            teleportReady = false;
                            hitSpawnable.SendMessage("Activate", this, SendMessageOptions.DontRequireReceiver);
                        }
                    }

                    // A menu press while pointing at a Locomotive, when not already riding one,
                    // summons the control panel. The panel is placed on a 60° tilted offset from
                    // the rig anchor (the parent's parent) and bound to that train.
                    if (menuButtonReady && menuButtonDown && !(rideable is Locomotive) && controlPanel && hitRideable is Locomotive)
                    {
                        var rot = Quaternion.AngleAxis(60, Vector3.right);
                        var pos = transform.parent.parent.TransformPoint(rot * Vector3.up * controlPanel.handOfffset);
                        var cameraPos = Camera.main.transform.position;
                        var dir = pos - cameraPos;
                        controlPanel.Summon(pos, transform.parent.parent.rotation);
                        controlPanel.ManualShow();
                        controlPanel.SetTrain((Locomotive)hitRideable);
                    }
                }
            }
            else if (menuButtonDown)
            {
                // Holding the menu button with an empty hand moves the toolbox on every step, not
                // just on the press. It is shown only if it lies in front of the camera, where the
                // dot product is at least zero.
                var toolbox = Toolbox.instance;
                if (toolbox && !ejected)
                {
                    var rot = Quaternion.AngleAxis(toolboxSummonAngle, Vector3.right);
                    var pos = transform.parent.parent.TransformPoint(rot * Vector3.forward * toolbox.handOfffset);
                    var cameraPos = Camera.main.transform.position;
                    var dir = pos - cameraPos;
                    toolbox.Summon(pos, transform.parent.parent.rotation * rot);
                    if (Vector3.Dot(dir.normalized, Camera.main.transform.forward) < 0)
                    {
                        toolbox.ManualHide();
                    }
                    else
                    {
                        toolbox.ManualShow();
                    }
                }
            }
            else if (touchpadDown)
            {
                // Touchpad held without the trigger traces the teleport arc, a quadratic Bezier
                // sampled and ray-tested segment by segment.
                teleportPointing = true;

                float sizeScale = cameraRig.transform.localScale.x;
                float scaledArcLength = teleportArcLength * sizeScale;
                Vector3 pointA = pokeCollider.transform.position;
                Vector3 pointB = attachPoint.transform.up;
                Vector3 projPointB = Vector3.ProjectOnPlane(pointB, cameraRig.transform.up);
                // pointB is a unit vector, so this dot equals cos² of its elevation above the
                // rig's horizontal. For example, aiming 45° up gives 0.5 and halves the reach, and
                // aiming straight up gives 0.
                float teleSoftenDot = Vector3.Dot(pointB, projPointB);
                // The end point sits at the flat aim direction times the softened length, shifted
                // vertically by teleportArcMin. The middle control point follows the real aim
                // direction at half that length.
                Vector3 pointC = pointA + projPointB * scaledArcLength * teleSoftenDot + cameraRig.transform.up * teleportArcMin * sizeScale;
                Vector3 pointCB = pointA + (pointB * scaledArcLength * teleSoftenDot * 0.5f);
                // This local flag is true once any segment hits something. It is separate from the
                // field this.teleporting, which arms the teleport.
                bool teleporting = false;
                bool throughTunnel = false;
                int layerMask = ~LayerMask.GetMask("Ignore Raycast");
                int throughLayerMask = LayerMask.GetMask("Tunnel");
                int postThroughLayerMask = LayerMask.GetMask("Tunnel", "TunnelDefault");
                Rideable teleportTarget = null;
                Vector3 arcPoint = Vector3.zero;
                Vector3 oldPoint = Vector3.zero;
                // Walks the arc's segments and stops after the first blocking hit, whose point
                // becomes the last sample.
                for (int i = 0; i < teleportArcPosCount && !teleporting; ++i)
                {
                    float ratio = (float)i / teleportArcPosCount;
                    float time = (Time.time + ratio) * teleportArcWiggleSpeed;
                    arcPoint = Utils.EvaluateBezierCurve(pointA, pointCB, pointC, ratio);
                    if (i > 0)
                    {
                        var segment = arcPoint - oldPoint;
                        var dir = segment.normalized;
                        // Each crossing of a Tunnel trigger toggles throughTunnel. While it is
                        // set, only the Tunnel and TunnelDefault layers block the arc. For
                        // example, entering a tunnel makes the arc pass over outside geometry
                        // until it crosses a trigger again.
                        if (Physics.Raycast(oldPoint, dir, out hitInfo, segment.magnitude, throughLayerMask, QueryTriggerInteraction.Collide) && hitInfo.collider.isTrigger)
                        {
                            var tunnel = hitInfo.collider.GetComponentInParent<Tunnel>();
                            if (tunnel)
                            {
                                throughTunnel = !throughTunnel;
                            }
                        }
                        if (Physics.Raycast(oldPoint, dir, out hitInfo, segment.magnitude, throughTunnel ? postThroughLayerMask : layerMask))
                        {
                            teleporting = true;
                            arcPoint = hitInfo.point;
                        }
                    }

                    arcPositions.Add(transform.InverseTransformPoint(arcPoint));

                    oldPoint = arcPoint;
                }

                // These defaults from the rig are used for a plain ground target. A Rideable
                // target replaces them below.
                Vector3 markerScale = cameraRig.buildScale;
                Quaternion markerRot = cameraRig.viewRot;

                if (teleporting)
                {
                    teleportPos = hitInfo.point;
                    var spawnable = hitInfo.transform.GetComponentInParent<Rideable>();
                    // A surface counts as flat when its normal is within 60° of the rig's up axis
                    // (dot > 0.5).
                    bool onPlane = Vector3.Dot(cameraRig.transform.up, hitInfo.normal) > 0.5f;
                    if (spawnable)
                    {
                        // For a different Rideable, the target point is clamped into the
                        // rideAnchor's local bounds and dropped to its floor (y = 0). On the
                        // Rideable being ridden, only flat spots qualify.
                        if (spawnable != rideable)
                        {
                            this.teleporting = true;
                            this.teleportTarget = spawnable;
                            var bounds = Utils.GetTransformBounds(spawnable.rideAnchor);
                            teleportPos = bounds.ClosestPoint(spawnable.rideAnchor.InverseTransformPoint(teleportPos));
                            teleportPos.y = 0;
                            teleportPos = spawnable.rideAnchor.TransformPoint(teleportPos);
                        }
                        else if (onPlane)
                        {
                            this.teleporting = true;
                        }
                        else
                        {
                            this.teleporting = false;
                        }
                        markerRot = Quaternion.LookRotation(Vector3.ProjectOnPlane(Camera.main.transform.forward, spawnable.rideAnchor.up), spawnable.rideAnchor.up);
                        // Scales the marker so that its mesh height matches the player's
                        // viewHeight in the ride's scale.
                        markerScale = Vector3.Scale(cameraRig.rideScale, spawnable.rideAnchor.localScale) * cameraRig.viewHeight / rideMarkerHeight;
                    }
                    else if (!rideable && onPlane)
                    {
                        this.teleporting = true;
                        this.teleportTarget = null;
                        markerScale *= cameraRig.viewHeight / rideMarkerHeight;
                    }
                    else
                    {
                        this.teleporting = false;
                    }
                }
                else
                {
                    this.teleporting = false;
                }

                if (this.teleporting && rideMarker)
                {
                    rideMarker.gameObject.SetActive(true);

                    if (rideable)
                    {
                        // While riding, the marker is parented to the current rideAnchor so that
                        // it moves with the vehicle.
                        rideMarker.parent = rideable.rideAnchor;
                    }

                    rideMarker.position = teleportPos;
                    rideMarker.rotation = markerRot;
                    rideMarker.localScale = markerScale;
                }
            }
            else if (teleporting)
            {
                teleporting = false;
                if (teleportTarget)
                {
                    teleportTarget.SendMessage("Activate", this, SendMessageOptions.DontRequireReceiver);
                    teleportTarget = null;
                }
                cameraRig.Teleport(teleportPos);
            }
        }
        else
        {
            // Holding branch: the highlight and teleport are cleared, and the hand may be tinted.
            DehighlightHit();

            teleportReady = false;
            var rb = joint.GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic)
            {
                hiddenMat = handRenderer.sharedMaterial;
                handRenderer.sharedMaterial = highlightMaterial;
                if (tooltip)
                {
                    tooltip.SetActive(false);
                }
            }

            var obj = joint.gameObject;
            var spawnable = obj.GetComponentInParent<Spawnable>();

            if (!rideable)
            {
                if (touchpadDown)
                {
                    if (touchpadReady)
                    {
                        // A touchpad press on a Spawnable held by its own rigidbody spawns a copy
                        // between PreCopy and PostCopy. The copy's FixedJoint is removed so that
                        // the copy is not tied to this hand.
                        if (spawnable && spawnable.enabled && rb.gameObject == spawnable.gameObject)
                        {
                            spawnable.PreCopy();
                            obj = spawnable.gameObject;
                            var go = Instantiate(obj, obj.transform.position, obj.transform.rotation) as GameObject;
                            go.name = obj.name;
                            spawnable.PostCopy();
                            Stats.IncrementStat("spawnCount", 1);
                            Destroy(go.GetComponent<FixedJoint>());
                        }
                        else
                        {
                            joint.SendMessage("UsePrimary", this, SendMessageOptions.DontRequireReceiver);
                        }
                    }
                    // Objects that are not enabled Spawnables get UsePrimaryContinuous on every
                    // step the touchpad is held, not only on the press.
                    if (!spawnable || !spawnable.enabled)
                    {
                        joint.SendMessage("UsePrimaryContinuous", this, SendMessageOptions.DontRequireReceiver);
                    }
                }
                else if (menuButtonDown && menuButtonReady)
                {
                    if (!spawnable || !spawnable.enabled)
                    {
                        joint.SendMessage("UseSecondary", this, SendMessageOptions.DontRequireReceiver);
                        // A use that empties the hand, as riding the remote's train does, ejects
                        // this press, so it summons no toolbox while it is held.
                        ejected = !joint;
                    }
                }
            }

            var polaroid = obj.GetComponentInParent<Polaroid>();

            // Holding the grip on a held Spawnable or Polaroid while not riding fades a destroy
            // highlight. The rim exponent goes from 5 toward 0, so after 0.25 s of 0.5 s it is
            // 2.5.
            if (!rideable && gripDown && (spawnable || polaroid))
            {
                var propertyBlock = new MaterialPropertyBlock();
                propertyBlock.SetFloat("_RimExp", 5 * (1 - destroyTimer / destroyTime));
                Utils.RenderHighlight(obj, destroyMaterial, propertyBlock);
                destroyTimer += Time.deltaTime;
                if (destroyTimer >= destroyTime)
                {
                    // When the timer runs out, a Table first takes a save snapshot from the camera
                    // pose, and a Polaroid is removed from the save data. The object is then
                    // destroyed.
                    var table = obj.GetComponent<Table>();
                    if (table && saveCamera)
                    {
                        saveCamera.transform.position = Camera.main.transform.position;
                        saveCamera.transform.rotation = Camera.main.transform.rotation;
                        saveCamera.UsePrimary(this);
                    }
                    if (polaroid)
                    {
                        SaveManager.instance.DestroyPolaroid(polaroid.transform);
                    }
                    Destroy(obj);
                    destroyTimer = 0;
                }
            }
            else
            {
                destroyTimer = 0;
            }

            // The joint is checked again because a use message sent above can empty the hand.
            var inputs = joint ? joint.GetComponentsInParent<PhysicalInput>() : new PhysicalInput[0];
            foreach (var i in inputs)
            {
                i.StartSimulate(this);
            }

            // PhysicalInput parents of the held object, and of the body linked through a
            // ConfigurableJoint, get StartSimulate each step. This matches Init in Grab and End in
            // Release.
            var headJoint = joint ? joint.GetComponentInParent<ConfigurableJoint>() : null;
            if (headJoint && headJoint.connectedBody)
            {
                inputs = headJoint.connectedBody.GetComponentsInParent<PhysicalInput>();
                foreach (var i in inputs)
                {
                    i.StartSimulate(this);
                }
            }
        }

        // Grip drag works only with an empty hand that is not pointing. A new press calls StopDrag
        // before dragging starts, and losing any condition stops the drag.
        if (!pointing && !teleportPointing && joint == null && gripDown)
        {
            if (gripReady && !dragging)
            {
                dragging = true;
                cameraRig.StopDrag();
            }
        }
        else
        {
            if (dragging)
            {
                dragging = false;
                cameraRig.StopDrag();
            }
        }

        if (dragging)
        {
            grabbing = true;
            cameraRig.Drag(transform);
        }

        // Stores this step's buttons so the next step can detect new presses.
        triggerReady = !triggerDown;
        touchpadReady = !touchpadDown;
        menuButtonReady = !menuButtonDown;
        gripReady = !gripDown;

        ejected &= menuButtonDown;

        // Holding lasts only while the trigger is down, so letting it go drops the object on the
        // same step.
        if (joint != null && !triggerDown)
        {
            Release();
        }

        // The arc's width follows the rig scale, and _RimOverride is the clamped straight distance
        // from first point to last.
        if (arcRenderer && arcPositions.Count > 0)
        {
            int count = arcPositions.Count;
            var start = arcPositions[0];
            var end = arcPositions[count - 1];
            float length = (end - start).magnitude;
            arcRenderer.enabled = true;
            arcRenderer.widthMultiplier = cameraRig.transform.localScale.x;
            arcMatProps.SetFloat("_RimOverride", Mathf.Clamp01(length));
            arcRenderer.SetPropertyBlock(arcMatProps);

            for (int i = 1; i < count; ++i)
            {
                float ratio = (float)i / count;
                float time = (Time.time + ratio) * teleportArcWiggleSpeed;
                var previous = arcPositions[i - 1];
                var current = arcPositions[i];
                float distance = (current - start).magnitude;
                // The wiggle amplitude is a triangle that is 0 at both ends and 1 at the middle.
                // For example, at distance L/2 it is 1 - |1 - 1| = 1. It is further reduced for
                // lines shorter than 2 units.
                float wiggle = teleportArcWiggleScale * (1 - Mathf.Abs(distance / length * 2 - 1)) * Mathf.Clamp01(length / 2);
                var dir = (previous - current).normalized;
                var side = Vector3.Cross(transform.up, dir);
                var normal = Vector3.Cross(side, dir);
                // Points are changed in place, so each segment's direction uses the already offset
                // point before it. The first point never moves.
                arcPositions[i] += (side * Mathf.Sin(Mathf.Sin(time)) + normal * Mathf.Sin(2 * Mathf.Sin(time))) * wiggle;
            }

            arcRenderer.positionCount = arcPositions.Count;
            arcRenderer.SetPositions(arcPositions.ToArray());
        }

        if (handAnimator)
        {
            float blendStep = 0.1f;
            // Each pose blend moves 0.1 per step toward 1 or 0, so a full change takes 10 physics
            // steps.
            handAnimator.SetFloat("GrabBlend", Mathf.Clamp01(handAnimator.GetFloat("GrabBlend") + blendStep * (grabbing ? 1 : -1)));
            handAnimator.SetFloat("PinchBlend", Mathf.Clamp01(handAnimator.GetFloat("PinchBlend") + blendStep * (pinching ? 1 : -1)));
            handAnimator.SetFloat("PointBlend", Mathf.Clamp01(handAnimator.GetFloat("PointBlend") + blendStep * (pointing || teleportPointing ? 1 : -1)));
            handAnimator.SetFloat("FireBlend", Mathf.Clamp01(handAnimator.GetFloat("FireBlend") + blendStep * (firing ? 1 : -1)));
            // Teleport aiming forces the action to 1. WiggleBlend is nonzero only while the action
            // is below 0.5.
            float action = input ? input.axis1.x : 0;
            if (teleportPointing)
            {
                action = 1;
            }
            handAnimator.SetFloat("ActionBlend", action);
            handAnimator.SetFloat("WiggleBlend", Mathf.Clamp01(0.5f - action));
        }
    }

    /// <summary>
    /// Adds solid colliders that have rigidbodies and are not on the IgnoreGrab layer. Parts of the
    /// Rideable being ridden are kept, except its root body, and of other Rideables only the root
    /// body is kept.
    /// </summary>
    public virtual void OnTriggerEnter(Collider collider)
    {
        if (!collider.isTrigger)
        {
            Rigidbody body = collider.attachedRigidbody;
            if (body && body.gameObject.layer != LayerMask.NameToLayer("IgnoreGrab"))
            {
                var headSpawnable = GetComponentInParent<Rideable>();
                var spawnable = collider.GetComponentInParent<Rideable>();
                var spawnableBody = spawnable ? spawnable.GetComponent<Rigidbody>() : null;
                var isHead = collider.attachedRigidbody == spawnableBody;
                if (!spawnable || (!isHead && headSpawnable == spawnable) || (isHead && headSpawnable != spawnable))
                {
                    colliders.Add(collider);
                }
            }
        }
    }

    /// <summary>
    /// Removes any solid collider with a rigidbody, with no layer check, so anything added is
    /// removed on exit.
    /// </summary>
    public virtual void OnTriggerExit(Collider collider)
    {
        if (!collider.isTrigger)
        {
            Rigidbody body = collider.attachedRigidbody;
            if (body)
            {
                colliders.Remove(collider);
            }
        }
    }

    public void HighlightHit(RaycastHit hitInfo)
    {
        HighlightHit(hitInfo.rigidbody, hitInfo.collider);
    }

    /// <summary>
    /// Highlights an enabled Spawnable, else a Spawner, else the collider's Grabbable parent.
    /// Nothing changes if highlightMaterial is unset, and body must not be null.
    /// </summary>
    public void HighlightHit(Rigidbody body, Collider collider = null)
    {
        if (highlightMaterial)
        {
            var spawnable = body.GetComponent<Spawnable>();
            var spawner = body.GetComponent<Spawner>();
            var grabbable = collider ? collider.GetComponentInParent<Grabbable>() : null;
            GameObject go = null;

            if (spawnable && spawnable.enabled)
            {
                go = spawnable.gameObject;
            }
            else if (spawner)
            {
                go = spawner.gameObject;
            }
            else if (grabbable)
            {
                go = grabbable.gameObject;
            }

            if (go)
            {
                if (go != highlightedGameObject)
                {
                    // Switching targets clears the old one before caching the new object's
                    // renderers.
                    DehighlightHit();
                    highlightedGameObject = go;
                    highlightedRenderers = go.GetComponentsInChildren<Renderer>();
                }
            }
            else
            {
                DehighlightHit();
            }
        }
    }

    public void DehighlightHit()
    {
        highlightedGameObject = null;
        highlightedRenderers = null;
    }

    public void RenderHighlight(GameObject go)
    {
        Utils.RenderHighlight(go, highlightMaterial);
    }

    /// <summary>
    /// Refuses the Rideable being ridden and any Table while riding. Another FixedJoint on a
    /// non-kinematic target is removed first, so the object moves to this hand.
    /// </summary>
    public virtual void Grab(GameObject go, Collider collider = null)
    {
        var targetBody = go.GetComponent<Rigidbody>();

        var rideable = GetComponentInParent<Rideable>();
        if (rideable && go == rideable.gameObject)
        {
            return;
        }

        var table = go.GetComponent<Table>();
        if (rideable && table)
        {
            return;
        }

        if (!targetBody.isKinematic)
        {
            var oldJoint = go.GetComponent<FixedJoint>();
            if (oldJoint && oldJoint != joint)
            {
                Destroy(oldJoint);
            }
        }

        joint = go.AddComponent<FixedJoint>();
        joint.connectedBody = attachPoint;

        grabTarget = go;

        var spawnable = go.GetComponent<Spawnable>();
        if (spawnable && spawnable.isActiveAndEnabled)
        {
            // Spawnables get an unbreakable joint and may refuse the grab. A refusal removes the
            // joint and leaves the hand empty.
            joint.breakForce = Mathf.Infinity;

            if (!spawnable.Grab(collider))
            {
                Destroy(joint);
                joint = null;
                grabTarget = null;
                return;
            }
        }

        var inputs = joint.GetComponentsInParent<PhysicalInput>();
        foreach (var i in inputs)
        {
            i.Init(this);
        }

        var headJoint = joint.GetComponentInParent<ConfigurableJoint>();
        if (headJoint && headJoint.connectedBody)
        {
            inputs = headJoint.connectedBody.GetComponentsInParent<PhysicalInput>();
            foreach (var i in inputs)
            {
                i.Init(this);
            }
        }

        // Every successful grab ends with a 3999 haptic pulse.
        TriggerHapticPulse(3999);
    }

    /// <summary>
    /// Throws the object with the controller velocity, converted from the tracking origin's space
    /// to world space when an origin exists. It then notifies the Spawnable and PhysicalInputs.
    /// </summary>
    public virtual void Release()
    {
        if (joint)
        {
            var go = joint.gameObject;
            var heldBody = go.GetComponent<Rigidbody>();
            grabTarget = null;

            var origin = input.origin ? input.origin : input.transform.parent;
            if (origin)
            {
                heldBody.velocity = origin.TransformVector(input.velocity);
            }
            else
            {
                heldBody.velocity = input.velocity;
            }
            
            var spawnable = go.GetComponent<Spawnable>();
            if (spawnable)
            {
                spawnable.Release();
                MultiplayerManager.UpdateOnce(spawnable);
            }

            var inputs = go.GetComponentsInParent<PhysicalInput>();
            foreach (var i in inputs)
            {
                i.End(this);
            }

            var headJoint = joint.GetComponentInParent<ConfigurableJoint>();
            if (headJoint && headJoint.connectedBody)
            {
                inputs = headJoint.connectedBody.GetComponentsInParent<PhysicalInput>();
                foreach (var i in inputs)
                {
                    i.End(this);
                }
            }

            // Removes the joint now instead of at the end of the frame.
            DestroyImmediate(joint);
            joint = null;
        }
    }

    /// <summary>
    /// Uses the same rounding as FixedUpdate but does not store the value. FixedUpdate re-anchors
    /// from handPosValue on each step.
    /// </summary>
    public virtual void SetHandPos(float value)
    {
        int posIndex = Mathf.RoundToInt((posAnchors.Count - 1) * value);
        var targetAnchor = posAnchors[posIndex];
        if (transform.parent != targetAnchor)
        {
            transform.parent = targetAnchor;
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Sends the duration straight to SteamVRInput, with 500 as the default.
    /// </summary>
    public virtual void TriggerHapticPulse(ushort duration = 500)
    {
        input.TriggerHapticPulse(duration);
    }

    /// <summary>
    /// Returns null when no controller model was found.
    /// </summary>
    public Transform FindControllerComponent(string componentName)
    {
        return controllerModel ? controllerModel.FindComponent(componentName) : null;
    }

    /// <summary>
    /// Shared by every hand and read each FixedUpdate. Values from 0 to 1 map across the full
    /// posAnchors list.
    /// </summary>
    public static float handPosValue = 0;
}
