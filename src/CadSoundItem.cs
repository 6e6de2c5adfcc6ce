/*
 * Mirrors one exported CAD sound as a sound scene item, copying its transform, volume, falloff
 * distances and sound file onto the base class.
 */
using System.IO;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.ExtensionMethods;
using Eltador.SceneModel;

namespace Eltador.ViewModels;

public sealed class CadSoundItem : SoundSceneItem
{
	public override string Name { get; }

	public CadWorldLayer WorldLayer { get; }
	public FlatWorldContentInstanceId CadId { get; }

	public CadSoundItem(CadWorldLayer layer, FlatWorldContentInstanceId id, FlatWorldContentInstance instance, ExportedSound exportedSound)
		: base(layer.Scene)
	{
		this.WorldLayer = layer;
		this.CadId = id;
		// The display name uses only the file-name part of the sound path.
		this.Name = "Sound " + Path.GetFileName(exportedSound.SoundFile);
		this.Configure(instance, exportedSound);
	}

	/// <summary>
	/// Called by the constructor and callable again to refresh every copied setting from a new
	/// instance or export.
	/// </summary>
	public void Configure(FlatWorldContentInstance instance, ExportedSound exportedSound)
	{
		base.LocalTransform = instance.Transformation.ToFloatMat4();
		base.Volume = exportedSound.Volume;
		base.DistanceAtFullVolume = exportedSound.DistanceAtFullVolume;
		base.DistanceAtZeroVolume = exportedSound.DistanceAtZeroVolume;
		base.SoundFile = exportedSound.SoundFile;
	}
}
