/*
 * Disguises a combat creature, on each client separately, as a copy of some player's avatar. It
 * hangs a counterfeit name label over it, plays voice lines and steers it around the players it
 * watches. Update toggles between the copied avatar and the real rig by brain.Phase, animates the
 * copy's limbs and re-runs UpdateIdentity every 0.35 s. UpdateIdentity builds one eligible-actor
 * list per player, lets MimicRules.AssignIdentities pick an actor, and rebuilds the copy through
 * BuildDisguise when that pick changes. An outside caller uses Drive, which plans a route and
 * humanAction that Move then applies. Start must run first, since it caches brain, the label, the
 * voice source and the renderers.
 */
using System;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace AfterHours;

public sealed class MimicPersona : MonoBehaviour
{
	private CreatureBrain brain;
	private TextMeshPro nameLabel;
	private AudioSource voice;
	/// <summary>
	/// scan is the next time UpdateIdentity may run; choiceUntil holds the current identity for 12
	/// s after each pick.
	/// </summary>
	private float scan, choiceUntil;
	/// <summary>
	/// Actor number impersonated for the local viewer; -1 means none, so a Fallback name is shown.
	/// </summary>
	internal int IdentityActor = -1;
	/// <summary>
	/// crouchTarget is set by Drive (0.9 when the watched player crouches, else 0); crouchAmount
	/// eases toward it at 1.6 per second.
	/// </summary>
	private float crouchTarget, crouchAmount;
	private Renderer[] tint;
	private MaterialPropertyBlock colors;
	private PlayerAvatar observed;
	private float decisionUntil, attackAfter, nextVoice;
	private Vector3 route;
	/// <summary>
	/// Cycles 0 to 3: values 1 and 2 head for a nearby valuable, and 3 stands still within 6 m and
	/// never attacks.
	/// </summary>
	private int humanAction;
	private static readonly string[] Fallback = { "Temp Worker", "New Hire", "Night Shift", "Relief Crew", "Contractor", "Intern" };
	private GameObject disguise;
	private Renderer[] originalRenderers;
	/// <summary>
	/// Parallel arrays: each pose bone and its rest rotation, captured in BuildDisguise.
	/// </summary>
	private Transform[] poseBones;
	private Quaternion[] poseRest;
	private Vector3 disguiseRest;

	private void Start()
	{
		brain = GetComponent<CreatureBrain>();
		var label = new GameObject("Counterfeit name nameLabel (local only)");
		label.transform.SetParent(brain.Body.transform, false);
		label.transform.localPosition = new Vector3(0, 1.24f, 0);
		nameLabel = label.AddComponent<TextMeshPro>();
		nameLabel.fontSize = 2.1f;
		nameLabel.alignment = TextAlignmentOptions.Center;
		// Rich text is off, so tags inside a player name show as literal text.
		nameLabel.richText = false;
		nameLabel.enableWordWrapping = false;
		nameLabel.rectTransform.sizeDelta = new Vector2(3.0f, 0.5f);
		nameLabel.color = new Color(0.80f, 0.92f, 0.90f);
		voice = brain.Body.gameObject.AddComponent<AudioSource>();
		voice.playOnAwake = false; voice.spatialBlend = 1f; voice.minDistance = 1.8f; voice.maxDistance = 17f;
		voice.rolloffMode = AudioRolloffMode.Linear; voice.dopplerLevel = 0f;
		// Only renderers whose name contains "worker_" get the identity tint.
		tint = brain.Rig.GetComponentsInChildren<Renderer>().Where(r => r.name.Contains("worker_")).ToArray();
		colors = new MaterialPropertyBlock();
		originalRenderers = brain.Rig.GetComponentsInChildren<Renderer>();
		// The first attack can come no sooner than 7 s after Start.
		attackAfter = Time.time + 7f;
	}

	private void OnDisable()
	{
		if (nameLabel) nameLabel.text = "";
		if (voice) voice.Stop();
		IdentityActor = -1;
	}

	private void Update()
	{
		if (!brain || !brain.IsCombat) { if (nameLabel) nameLabel.text = ""; return; }
		var player = PlayerAvatar.instance;
		var cam = player && player.localCamera ? player.localCamera.transform : (Camera.main ? Camera.main.transform : null);
		if (!player || !cam) return;
		// Phase 0 keeps the disguise; any other phase shows the real body.
		bool visibleBody = brain.Phase != 0;
		if (disguise) disguise.SetActive(!visibleBody);
		// The real rig is hidden only while disguised and a copy exists; if no copy was built, the
		// rig stays visible.
		foreach (var r in originalRenderers) if (r) r.enabled = visibleBody || !disguise;
		if (disguise && !visibleBody && poseBones != null)
		{
			// Limbs swing by up to 10 degrees scaled by rig motion; the i*PI offset puts
			// neighbouring bones in opposite phase. The bob is at most 0.025, less
			// 0.16*crouchAmount, so a full 0.9 crouch lowers the copy by 0.144.
			float m = Mathf.Clamp01(brain.Rig.motion);
			for (int i = 0; i < poseBones.Length; i++)
				if (poseBones[i]) poseBones[i].localRotation = poseRest[i] * Quaternion.Euler(Mathf.Sin(Time.time * 7f + i * Mathf.PI) * m * 10f, 0, 0);
			disguise.transform.localPosition = disguiseRest + Vector3.up * (Mathf.Abs(Mathf.Sin(Time.time * 7f)) * 0.025f * m - crouchAmount * 0.16f);
		}
		if (Time.time >= scan) { scan = Time.time + 0.35f; UpdateIdentity(player); }
		if (nameLabel)
		{
			// Shown only while disguised, within 14 m of the camera and with no Default-layer
			// collider in between.
			nameLabel.enabled = !visibleBody && Vector3.Distance(cam.position, nameLabel.transform.position) < 14f &&
				!Occluded(cam.position, nameLabel.transform.position);
			nameLabel.transform.rotation = Quaternion.LookRotation(nameLabel.transform.position - cam.position);
		}
		crouchAmount = Mathf.MoveTowards(crouchAmount, crouchTarget, Time.deltaTime * 1.6f);
		// At crouchAmount 0.9 the rig's y scale becomes 1 - 0.216 = 0.784.
		var scale = brain.Rig.transform.localScale; scale.y = 1f - crouchAmount * 0.24f; brain.Rig.transform.localScale = scale;
		if (visibleBody && voice.isPlaying) voice.Stop();
		if (!visibleBody && Time.time >= nextVoice && !voice.isPlaying)
		{
			// The next attempt is scheduled 7 to 12 s ahead whether or not a clip plays.
			nextVoice = Time.time + UnityEngine.Random.Range(7f, 12f);
			var localDistance = Vector3.Distance(player.transform.position, transform.position);
			var near = ValuableDirector.instance && ValuableDirector.instance.valuableList.Any(v => v && Vector3.Distance(v.transform.position, transform.position) < 3.2f);
			// A valuable within 3.2 m gives "help" for index 39, otherwise "loot". With none
			// nearby, index 40 within 4 m gives "handoff"; otherwise past 7 m is "question", past
			// 4 m "greeting", else "reply". For example, 5 m away with no valuable and index 12
			// gives "greeting".
			var context = near ? brain.index == 39 ? "help" : "loot" : brain.index == 40 && localDistance < 4 ? "handoff" : localDistance > 7 ? "question" : localDistance > 4 ? "greeting" : "reply";
			if (MimicVoiceBank.TryPlay(IdentityActor, context, voice))
				SpawnDiagnostics.Write("MIMIC voice: species=" + brain.Def.id + "; context=" + context + "; local disguise actor=" + IdentityActor);
		}
	}

	/// <summary>
	/// True when any non-trigger collider on the Default layer lies between the two points.
	/// </summary>
	private bool Occluded(Vector3 a, Vector3 b) => Physics.Linecast(a, b, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);

	private void UpdateIdentity(PlayerAvatar local)
	{
		int observer = local.photonView.OwnerActorNr;
		// Players are sorted by actor number so the perspectives and labels arrays line up index
		// for index with this array.
		var players = SemiFunc.PlayerGetList().Where(p => p && p.photonView).OrderBy(p => p.photonView.OwnerActorNr).ToArray();
		// Players the local viewer may see impersonated: SafeIdentity gets both distances, the
		// alive flag, and whether they lie within 22 m with a clear line one metre above the feet.
		var eligible = players.Where(p => MimicRules.SafeIdentity(p.photonView.OwnerActorNr, observer, !p.isDisabled,
			Vector3.Distance(local.transform.position, p.transform.position), Vector3.Distance(transform.position, p.transform.position),
			Vector3.Distance(local.transform.position, p.transform.position) < 22f &&
				!Occluded(local.transform.position + Vector3.up, p.transform.position + Vector3.up))).ToArray();
		// Runs the same test from any viewer's position and returns the passing actor numbers.
		int[] NetworkStable(PlayerAvatar viewer) => players.Where(p => MimicRules.SafeIdentity(p.photonView.OwnerActorNr,
			viewer.photonView.OwnerActorNr, !p.isDisabled, Vector3.Distance(viewer.transform.position, p.transform.position),
			Vector3.Distance(transform.position, p.transform.position),
			Vector3.Distance(viewer.transform.position, p.transform.position) < 22f &&
				!Occluded(viewer.transform.position + Vector3.up, p.transform.position + Vector3.up)))
				.Select(p => p.photonView.OwnerActorNr).ToArray();
		int identitySeed = GetComponent<PhotonView>().ViewID + brain.index;
		var actorPerspectives = players.Select(NetworkStable).ToArray();
		int localIndex = Array.FindIndex(players, p => p.photonView.OwnerActorNr == observer);
		int[] actorLabels = MimicRules.AssignIdentities(actorPerspectives, identitySeed);
		// Labels are indexed like players; if the local player is missing from the list, no actor
		// is used.
		int actor = localIndex >= 0 ? actorLabels[localIndex] : -1;
		// Keeps the current pick until choiceUntil, as long as it is "none" or that actor is still
		// eligible locally.
		if (actor == IdentityActor && Time.time < choiceUntil && (actor < 0 || eligible.Any(p => p.photonView.OwnerActorNr == actor))) return;
		if (actor != IdentityActor && voice.isPlaying) voice.Stop();
		bool changed = actor != IdentityActor;
		IdentityActor = actor;
		choiceUntil = Time.time + 12f;
		var shown = eligible.FirstOrDefault(p => p.photonView.OwnerActorNr == actor);
		// A null shown player makes BuildDisguise only remove the old copy. An existing shown
		// player with no copy triggers a rebuild even without a change.
		if (changed || (shown && !disguise)) BuildDisguise(shown);
		// Example: observer 3 and index 5 give (3+5)%6 = 2, so "Night Shift" plus localIndex+1.
		var name = shown ? shown.playerName : Fallback[(Math.Abs(observer) + brain.index) % Fallback.Length] + " " + (localIndex + 1);
		// Line breaks become spaces and the name is cut to 24 characters.
		nameLabel.text = (name ?? "Temp Worker").Replace("\n", " ").Replace("\r", " "); if (nameLabel.text.Length > 24) nameLabel.text = nameLabel.text.Substring(0, 24);
		Color tintColor = Color.gray;
		if (shown && shown.playerAvatarVisuals)
		{
			// The tint comes from the first shared material with a _Color property; without one it
			// stays gray.
			var source = shown.playerAvatarVisuals.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial)
				.FirstOrDefault(m => m && m.HasProperty("_Color"));
			if (source) tintColor = source.color;
		}
		else ColorUtility.TryParseHtmlString("#" + brain.Def.color, out tintColor);
		colors.SetColor("_Color", tintColor);
		foreach (var renderer in tint) renderer.SetPropertyBlock(colors);
	}

	internal void BuildDisguise(PlayerAvatar player)
	{
		if (disguise) UnityEngine.Object.Destroy(disguise);
		disguise = null; poseBones = null;
		if (!player || !player.playerAvatarVisuals) return;
		// The root stays inactive while its children are assembled.
		var root = new GameObject("AH local avatar disguise"); root.SetActive(false);
		root.transform.SetParent(brain.Body.transform, false);
		var sourceRoot = player.playerAvatarVisuals.transform;
		var map = new System.Collections.Generic.Dictionary<Transform, Transform>();
		// map[source.parent] needs each parent copied before its children, which the hierarchy
		// order of GetComponentsInChildren gives.
		foreach (var source in sourceRoot.GetComponentsInChildren<Transform>(true))
		{
			var copy = new GameObject(source.name);
			copy.transform.SetParent(source == sourceRoot ? root.transform : map[source.parent], false);
			copy.transform.localPosition = source.localPosition;
			copy.transform.localRotation = source.localRotation;
			copy.transform.localScale = source.localScale;
			map[source] = copy.transform;
		}
		var disguiseRoot = map[sourceRoot].gameObject;
		foreach (var renderer in sourceRoot.GetComponentsInChildren<Renderer>(true))
		{
			// Renderers carrying TMP_Text are skipped, so the source's text is not copied.
			if (renderer.GetComponent<TMP_Text>()) continue;
			Renderer copied = null;
			if (renderer is SkinnedMeshRenderer skin)
			{
				var target = map[skin.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
				target.sharedMesh = skin.sharedMesh; target.sharedMaterials = skin.sharedMaterials;
				// Bones are remapped to their copies; any bone outside the copied tree becomes
				// null.
				target.bones = skin.bones.Select(b => b && map.TryGetValue(b, out var copy) ? copy : null).ToArray();
				// A missing or unmapped root bone falls back to the copy's root.
				target.rootBone = skin.rootBone && map.TryGetValue(skin.rootBone, out var copiedRoot) ? copiedRoot : disguiseRoot.transform;
				target.localBounds = skin.localBounds; target.updateWhenOffscreen = true;
				copied = target;
				for (int i = 0; skin.sharedMesh && i < skin.sharedMesh.blendShapeCount; i++) target.SetBlendShapeWeight(i, skin.GetBlendShapeWeight(i));
			}
			else if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter))
			{
				var filterCopy = map[renderer.transform].gameObject.AddComponent<MeshFilter>(); filterCopy.sharedMesh = filter.sharedMesh;
				var meshCopy = map[renderer.transform].gameObject.AddComponent<MeshRenderer>(); meshCopy.sharedMaterials = renderer.sharedMaterials;
				copied = meshCopy;
			}
			if (copied) { copied.shadowCastingMode = renderer.shadowCastingMode; copied.receiveShadows = renderer.receiveShadows; }
		}
		// Resets the copy's root so it sits at the disguise origin instead of keeping the source's
		// offset.
		disguiseRoot.transform.localPosition = Vector3.zero; disguiseRoot.transform.localRotation = Quaternion.identity;
		disguiseRoot.SetActive(true);
		foreach (var renderer in disguiseRoot.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
		// Copies take the rig's layer.
		foreach (var transformCopy in disguiseRoot.GetComponentsInChildren<Transform>(true)) transformCopy.gameObject.layer = brain.Rig.gameObject.layer;
		// Upper-arm and thigh bones, matched case-insensitively, are the ones Update swings.
		poseBones = disguiseRoot.GetComponentsInChildren<Transform>(true)
			.Where(t => t.name.IndexOf("upperarm", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("thigh", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
		poseRest = poseBones.Select(t => t.localRotation).ToArray();
		// The disguise starts at the rig's local position, and disguiseRest keeps it as the base
		// for the bob.
		root.transform.localPosition = brain.Rig.transform.localPosition;
		disguiseRest = root.transform.localPosition; root.SetActive(true); disguise = root;
	}

	/// <summary>
	/// Returns false outside Phase 0, while hunting, or with no eligible visible player, leaving
	/// movement to the caller. Between decisions it just replays Move with the last plan.
	/// </summary>
	internal bool Drive()
	{
		if (!brain || brain.Phase != 0 || brain.Hunting) return false;
		if (Time.time < decisionUntil) { Move(); return true; }
		decisionUntil = Time.time + UnityEngine.Random.Range(0.45f, 1.1f);
		var players = SemiFunc.PlayerGetList().Where(p => brain.Eligible(p) && brain.Visible(p)).ToArray();
		// Score is 20 per other player within 5 m plus distance. A lone player 10 m away scores 10
		// and beats one 3 m away with a neighbour, which scores 23.
		observed = players.OrderBy(p => players.Count(o => o != p && Vector3.Distance(o.transform.position, p.transform.position) < 5) * 20 +
			Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
		if (!observed) return false;
		brain.Target = observed;
		var distance = Vector3.Distance(observed.transform.position, transform.position);
		// The count includes the observed player, so more than 1 means someone else stands within
		// 5 m.
		bool crowded = players.Count(p => Vector3.Distance(p.transform.position, observed.transform.position) < 5f) > 1;
		crouchTarget = observed.isCrouching ? 0.9f : 0f;
		// Changes every 4 s, offset per creature by index.
		humanAction = ((int)(Time.time / 4f) + brain.index) % 4;
		var forward = CreatureBrain.Flat(observed.transform.forward).normalized;
		// Aims 2.8 m behind where the watched player faces and 1.2 m to one side, the side set by
		// the parity of index.
		route = observed.transform.position - forward * 2.8f + Vector3.Cross(Vector3.up, forward) * ((brain.index % 2 == 0 ? 1 : -1) * 1.2f);
		if (humanAction == 1 || humanAction == 2)
		{
			var target = ValuableDirector.instance ? ValuableDirector.instance.valuableList.Where(v => v && Vector3.Distance(v.transform.position, transform.position) < 5)
				.OrderBy(v => Vector3.Distance(v.transform.position, transform.position)).FirstOrDefault() : null;
			if (target) route = target.transform.position + Vector3.right * 0.65f;
		}
		// When crowded, the creature backs 3 m away from the observed player and skips any attack.
		if (crowded) route = transform.position + (transform.position - observed.transform.position).normalized * 3f;
		else if (brain.CanAttack && Time.time >= attackAfter && distance < brain.Def.range && humanAction != 3)
		{
			brain.Begin(observed, 0);
			// The next attack waits the species cooldown plus 6 s.
			attackAfter = Time.time + brain.Def.cooldown + 6f;
			return true;
		}
		Move();
		return true;
	}

	private void Move()
	{
		if (!observed) return;
		// Each call sets Investigate and pauses the spawned timer for 2 s.
		brain.Enemy.CurrentState = EnemyState.Investigate; brain.Parent.SpawnedTimerPause(2f);
		if (humanAction == 3 && Vector3.Distance(observed.transform.position, transform.position) < 6f)
		{
			brain.Enemy.NavMeshAgent.Stop(0.4f); return;
		}
		// Only a route within 1.2 m of the navmesh is used; otherwise the agent keeps its last
		// order.
		if (NavMesh.SamplePosition(route, out var hit, 1.2f, NavMesh.AllAreas))
		{
			var path = new NavMeshPath();
			if (NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, path) &&
				path.status == NavMeshPathStatus.PathComplete)
			{
				// Walks at 1.1 while crouching and 2.3 otherwise.
				brain.Enemy.NavMeshAgent.OverrideAgent(crouchTarget > 0.2f ? 1.1f : 2.3f, 8f, 0.6f);
				brain.Enemy.NavMeshAgent.SetDestination(hit.position);
			}
			else brain.Enemy.NavMeshAgent.Stop(0.4f);
		}
	}
}
