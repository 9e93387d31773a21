using System.Collections.Generic;
using Godot;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Una sola mesh per specie aliena, condivisa da tutti gli NPC della
/// stessa specie.
/// </summary>
public sealed class AlienMeshCache
{
	/// Chiave di rete: alieni diversi possono usare lo stesso asset.
	private readonly Dictionary<ushort, Mesh> _meshes = new();
	private SectorId _preloadedSector;

	public int Count => _meshes.Count;
	public bool IsLoaded(ushort speciesNetworkId) => _meshes.ContainsKey(speciesNetworkId);
	public bool Contains(Mesh mesh) => mesh != null && _meshes.ContainsValue(mesh);

	/// Caricamento lazy; anche un modello mancante resta in cache come null.
	public Mesh Get(NpcSpecies species)
	{
		if (species == null) return null;
		if (!_meshes.TryGetValue(species.NetworkId, out var mesh))
		{
			var path = ModelCatalog.Alien(species.Id);
			mesh = path == null ? null : ModelCatalog.LoadMesh(path);
			// A null is stored too, so a missing model is not looked up again. IsLoaded is true
			// for it, but Contains(null) is false.
			_meshes.Add(species.NetworkId, mesh);
		}
		return mesh;
	}

	/// Avvia il precaricamento dei modelli delle specie del settore non
	/// ancora in cache.
	public int PrefetchSector(SectorId sector)
	{
		if (sector == SectorId.None) return 0;
		var paths = new List<string>();
		foreach (var species in NpcCatalog.SpeciesFor(sector))
		{
			// Cached species are skipped, including ones cached as null.
			if (_meshes.ContainsKey(species.NetworkId)) continue;
			var path = ModelCatalog.Alien(species.Id);
			if (path != null) paths.Add(path);
		}
		return ModelCatalog.Prefetch(paths);
	}

	/// Caricamento integrale della cache, una volta per settore: il costo
	/// del pezzo mancante non diventa un'ondata al primo avvistamento
	/// dopo un viaggio.
	public int PreloadSector(SectorId sector)
	{
		if (sector == SectorId.None || sector == _preloadedSector) return 0;
		// The sector is recorded before loading, so asking for the same sector again returns 0.
		_preloadedSector = sector;
		int loaded = 0;
		foreach (var species in NpcCatalog.SpeciesFor(sector))
		{
			if (_meshes.ContainsKey(species.NetworkId)) continue;
			Get(species);
			// This counts species attempted, including those whose model is missing.
			loaded++;
		}
		return loaded;
	}
}
