using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Fascio per NPC, slegato dal timeout di una sparatura di un pilota.
///
/// Il server rinnova <see cref="Shared.Packets.NpcLaserBeamMessage"/> durante il
/// mantenimento; dove la cadenza scende sotto la durata del volley, un fascio
/// stateless normalmente lampeggierebbe tra i rinnovi. Pool propria, origine
/// fissa sulle armi e bersaglio vivo.
/// </summary>
internal sealed class AlienLaserBeams
{
	public const int Capacity = 8;
	private const float TargetHeight = 0.25f;
	private readonly Stack<LaserVolley> _free = new(Capacity);

	/// Fascio, scadenza e bersaglio di ogni NPC che sta sparando.
	private readonly Dictionary<uint, (LaserVolley Volley, ulong Expires, uint Target)> _active = new();
	private readonly List<uint> _scratch = new(Capacity);

	public AlienLaserBeams(Node3D parent, LaserImpactEffects impacts = null)
	{
		for (int i = 0; i < Capacity; i++)
		{
			// Rosso e 1× bastano per una torretta NPC: niente flag da inviare.
			var v = new LaserVolley(LaserAmmoProfile.X1, 1)
			{
				Name = $"AlienLaser_{i}",
				Visible = false,
				Impacts = impacts
			};
			parent.AddChild(v);
			_free.Push(v);
		}
	}

	public int ActiveCount => _active.Count;

	/// Aggancio corrente del fascio, se attivo.
	public bool TryGetTarget(uint npcEntityId, out uint targetId)
	{
		bool found = _active.TryGetValue(npcEntityId, out var active);
		targetId = found ? active.Target : 0u;
		return found;
	}

	/// Apre o rinnova un fascio. Punto locale dell'attacco: andatura e origine
	/// seguono il corpo per tutto il mantenimento.
	public bool Start(uint npcEntityId, uint targetId, Vector3 mount, ulong now)
	{
		// Each Start or renewal pushes expiry 240 ticks past now. A renewal that arrives before
		// then keeps the same volley, so the beam never blinks off between renewals.
		ulong expires = now + 240ul;
		if (_active.TryGetValue(npcEntityId, out var active))
		{
			active.Volley.FixedMount = mount;
			active.Volley.Impact = LaserImpactKind.Hull;
			// The value tuple is a copy, so it must be written back for the new expiry and target
			// to take effect.
			_active[npcEntityId] = (active.Volley, expires, targetId);
			return true;
		}
		// All eight volleys are in use, so this beam is not drawn and the caller gets false.
		if (_free.Count == 0) return false;
		var volley = _free.Pop();
		volley.FixedMount = mount;
		volley.Impact = LaserImpactKind.Hull;
		_active.Add(npcEntityId, (volley, expires, targetId));
		return true;
	}

	/// Da chiamare a ogni frame dopo il movimento dell'NPC e del bersaglio:
	/// chiude il fascio scaduto o senza bersaglio visibile.
	public void Refresh(uint npcEntityId, MeshInstance3D npcVisual, Node3D target, ulong now)
	{
		if (!_active.TryGetValue(npcEntityId, out var active)) return;
		if (now >= active.Expires ||
			target == null ||
			!target.IsVisibleInTree() ||
			!npcVisual.IsVisibleInTree())
		{
			Stop(npcEntityId);
			return;
		}

		// Progress runs from 0 at renewal to 1 at expiry. For example, 60 ticks left gives 1 -
		// 60/240 = 0.75.
		float progress =
			1f - (float)(active.Expires - now) / 240f;
		var aim = target.GlobalPosition + Vector3.Up * TargetHeight;
		active.Volley.UpdatePose(npcVisual, aim, progress, imported: true);
	}

	public void Stop(uint npcEntityId)
	{
		if (!_active.Remove(npcEntityId, out var active)) return;
		active.Volley.Visible = false;
		// The mount is cleared before the volley returns to the pool, so the next Start always
		// sets its own.
		active.Volley.FixedMount = null;
		active.Volley.Impact = LaserImpactKind.Hull;
		_free.Push(active.Volley);
	}

	/// Cambio di settore: nessun impatto, solo fasci e pool azzerati.
	public void Clear()
	{
		// The keys are copied first because Stop removes entries from _active, which would break
		// an enumeration over it.
		_scratch.Clear();
		_scratch.AddRange(_active.Keys);
		foreach (uint id in _scratch) Stop(id);
	}
}
