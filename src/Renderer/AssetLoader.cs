/*
 * Loads asset packages from glTF or JSON files, turns one variant into renderer model data, and
 * unpacks material packages into exported materials whose textures are written to a temporary
 * directory. CreateModelData drives the flow: CreateModelDataInternal builds one small model per
 * submesh in parallel through GetSubmeshData, and the results are merged in order. The variant's
 * placeholder mesh then becomes the physics model, each material is resolved through the caller's
 * GetMaterialId delegate and UnpackMaterial, and linked submeshes take their source's material id.
 * The material cache is shared state, and every method that touches it from outside takes a lock
 * on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Eltador.AssetEditing.AssetConversion;
using Eltador.Cad.Assets;
using Eltador.ExtensionMethods;
using Eltador.FileFormats;
using Eltador.FileFormats.AssetFormat;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.ViewModels.Assets.Customization;
using GlmSharp;

namespace Eltador.ViewModels.Renderer
{
	public class AssetLoader
	{
		readonly IFileSystemProvider _fileSystemProvider;
		readonly IApplicationDirectories _applicationDirectories;
		readonly IEltadorAssetConverter _assetConverter;
		readonly IDeletionQueue _deletionQueue;

		/// <summary>
		/// Keyed by asset id, source and material name; values hold the extracted texture paths,
		/// and callers receive Clone() results rather than the cached object.
		/// </summary>
		readonly Dictionary<(Guid assetId, AssetSourceType source, string materialName), ExportedMaterial> _materialPackageCache = new();

		public AssetLoader(IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories, IEltadorAssetConverter assetConverter, IDeletionQueue deletionQueue)
		{
			_fileSystemProvider = fileSystemProvider;
			_assetConverter = assetConverter;
			_deletionQueue = deletionQueue;
			_applicationDirectories = applicationDirectories;
		}

		/// <summary>
		/// Throws FileNotFoundException before parsing when the path is missing; the extension is
		/// matched case-insensitively, so "Model.GLTF" takes the ".gltf" branch, and any other
		/// extension throws NotImplementedException.
		/// </summary>
		public AssetPackage LoadAssetPackage(string path, Guid variantId, Guid assetId)
		{
			if (!_fileSystemProvider.Exists(path))
				throw new FileNotFoundException("File not found", path);

			// Base directory for the buffer keys the JSON deserializer requests, so buffer files
			// are resolved next to the package file.
			var dir = Path.GetDirectoryName(path);

			return Path.GetExtension(path).ToLowerInvariant() switch
			{
				".gltf" => _assetConverter.ConvertToAsset
				(
					path, 
					new EltadorAssetConverterOptions
					{
						CollapseMeshes = true,
						AssetPackageId = assetId,
						VariantId = variantId,
						CollisionModelHandling = CollisionModelHandling.FromBoundingBox
					}
				),
				".json" => LinkSubmeshCustomizations(AssetPackageSerializer.Deserialize(assetId, dir, k => _fileSystemProvider.OpenRead(Path.Combine(dir, k)))),
				_ => throw new NotImplementedException()
			};
		}

		/// <summary>
		/// Rebuilds the package with the asset definition passed through AssetCustomizationLinker
		/// while keeping the same buffers and material packages; only the JSON branch goes through
		/// this step.
		/// </summary>
		AssetPackage LinkSubmeshCustomizations(AssetPackage package)
		{
			return new AssetPackage
			{
				Id = package.Id,
				AssetDefinition = AssetCustomizationLinker.CreateLinkCustomizations(package.AssetDefinition),
				Buffers = package.Buffers,
				MaterialPackages = package.MaterialPackages
			};
		}

        /// <summary>
        /// Yields one (model, id) pair per submesh of every mesh in the variant; AsOrdered keeps
        /// mesh-then-submesh order despite parallel work, which CreateModelData relies on when it
        /// maps each pair to the next index collector.
        /// </summary>
        protected (AssetModelData, VariantSubmeshId)[] CreateModelDataInternal(AssetPackage assetPackage, int variantIndex, PlacedAssetCustomizations? customizations, CancellationToken cancellationToken)
        {
			var variant = assetPackage.AssetDefinition.Variants[variantIndex];
			// Custom material ids start after the last package index: with 3 packages the first
			// partial-material submesh gets Interlocked.Increment to 4, the next 5, and the shared
			// counter is updated atomically across the parallel lambdas.
			var customMaterialId = assetPackage.MaterialPackages.Count;

			return variant.Meshes.AsParallel().AsOrdered().WithCancellation(cancellationToken).SelectMany((assetMesh, meshIndex) =>
            {
				// The variant transform is applied outermost, then the mesh transform.
				var meshMatrix = variant.Transformation.ToMat4() * assetMesh.Transformation.ToMat4();

				return assetMesh.SubMeshes.AsParallel().AsOrdered().WithCancellation(cancellationToken).Select((assetSubMesh, submeshIndex) =>
                {
					IMaterialCustomizationData? customizationData = null;
					// Looked up by (mesh, submesh) as shorts; with no customizations or no entry,
					// customizationData stays null and the submesh keeps its own material.
					customizations?.SubmeshMaterials.TryGetValue(((short)meshIndex, (short)submeshIndex), out customizationData);

					return (  
						GetSubmeshData(assetSubMesh, assetPackage, meshMatrix, assetMesh.LodLevels, customizationData, ref customMaterialId),
						new VariantSubmeshId(variant.Id, meshIndex, submeshIndex)
					);
                }); 
            }).ToArray();
        }

		/// <summary>
		/// Throws ArgumentException when the key's variant is absent, then merges submesh models,
		/// sets the placeholder physics mesh, resolves materials and finally copies material ids
		/// onto linked submeshes; the returned array lists only the materials this call unpacked.
		/// </summary>
		public (AssetModelData model, NewMaterial[]) CreateModelData(AssetModelKey key, AssetPackage assetPackage, GetMaterialId getMaterialId, CancellationToken cancellationToken = default)
		{
			var variantIndex = Array.FindIndex(assetPackage.AssetDefinition.Variants, v => v.Id == key.VariantId);
			if (variantIndex == -1) throw new ArgumentException($"Asset package does not contain variant {key.VariantId}.", nameof(assetPackage));
			
			var customizations = PlacedAssetCustomizations.Deserialize(key.ParametricOptions);
			// Maps each submesh to its index collector in the merged model so link customizations
			// can find their source collector.
			var submeshCollectors = new Dictionary<VariantSubmeshId, int>();

			// Each per-submesh model's customizations sit under key 0; after Add, the new
			// collector is the last one, so they are re-keyed to its index, e.g. the third submesh
			// moves to key 2.
			var builder = CreateModelDataInternal(assetPackage, variantIndex, customizations, cancellationToken).Aggregate(new AssetModelData(key), (cur, t) =>
            {
                var (m, k) = t;

                cur.Add(m);
                var newInstanceIndexCollector = cur.IndexCollectors.Count - 1;

                if (m.MaterialCustomizations.TryGetValue(0, out var materialCustomization))
                    cur.MaterialCustomizations[newInstanceIndexCollector] = materialCustomization;

                if (m.LinkCustomizations.TryGetValue(0, out var linkCustomization))
                    cur.LinkCustomizations[newInstanceIndexCollector] = linkCustomization;

                submeshCollectors[k] = newInstanceIndexCollector;

                return cur;
            });

			var variant = assetPackage.AssetDefinition.Variants[variantIndex];

			// placeholder mesh
			builder.PhysModelType = PhysModelType.triangles;
			// The physics model is the placeholder mesh as triangles, moved by the variant
			// transform alone, without any mesh transform.
			builder.PhysModelIndices = new();
			builder.PhysModelVertices = new();

			CopyBuffer(assetPackage, builder.PhysModelIndices, variant.PlaceholderMesh.IndicesBufferViewIndex);
			CopyBuffer(assetPackage, builder.PhysModelVertices, variant.PlaceholderMesh.VerticesBufferViewIndex);

			var matrix = variant.Transformation.ToMat4();
			builder.PhysModelVertices = builder.PhysModelVertices.Select(v => v.ApplyTransform(matrix)).ToList();

			// materials
			var newMaterials = new List<NewMaterial>();
			// Linked collectors are skipped here and get their material id in the loop after this
			// one.
			for (var i = 0; i < builder.IndexCollectors.Count; i++)
			{
				if (builder.LinkCustomizations.ContainsKey(i))
					continue;

				var indexCollector = builder.IndexCollectors[i];
				// When no entry exists the tuple stays default, so Item2 is null and the
				// collector's own MaterialId picks the package.
				builder.MaterialCustomizations.TryGetValue(i, out var instanceCustomization);

				var materialPackages = assetPackage.MaterialPackages;
				// For a partial material the collector's MaterialId is a custom id past the
				// package list, so the package comes from Item1, the submesh's original material
				// index; other customization types throw.
				var materialPackage = materialPackages[instanceCustomization.Item2 switch
				{
					PlacedAssetPartialMaterial => instanceCustomization.Item1,
					AlternativeMaterial or null => indexCollector.MaterialId,
					_ => throw new NotImplementedException()
				}].Value;

				// The collector's material id is replaced by the delegate's id; only when the
				// returned flag is false is the material unpacked and reported back.
				var (id, created) = getMaterialId(assetPackage.Id, key.Source, materialPackage.Filename, instanceCustomization.Item2);
				builder.IndexCollectors[i].MaterialId = id;

				if (!created)
				{
					var material = UnpackMaterial(assetPackage.Id, builder.AssetModelKey.Source, materialPackage, cancellationToken);
					// A partial material overrides only the diffuse RGB with its albedo values on
					// the unpacked clone.
					if (instanceCustomization.Item2 is PlacedAssetPartialMaterial partialMaterial)
					{
						material.Material = material.Material with
						{
							diffuseColorR = partialMaterial.Albedo_R,
							diffuseColorG = partialMaterial.Albedo_G,
							diffuseColorB = partialMaterial.Albedo_B
						};
					}

					newMaterials.Add(new() { Id = id, Filename = materialPackage.Filename, Material = material, CustomizationData = instanceCustomization.Item2 });
				}
			}

			// handle bundles and linked materials
			foreach (var (instance, linkCustomization) in builder.LinkCustomizations)
			{
				// Links point into the same variant; the dictionary indexer throws
				// KeyNotFoundException if no such submesh was built.
				var sourceVsid = new VariantSubmeshId(variant.Id, linkCustomization.MeshIndex, linkCustomization.SubmeshIndex);
				var sourceIndexCollector = submeshCollectors[sourceVsid];
				
				// Runs after the material loop, so the source collector already holds the
				// delegate's id unless the source is itself linked.
				var sourceMaterialId = builder.IndexCollectors[sourceIndexCollector].MaterialId;

				var targetInstance = builder.IndexCollectors[instance];
				targetInstance.MaterialId = sourceMaterialId;
			}

			return (builder, [.. newMaterials]);
		}

		/// <summary>
		/// Builds a model for one submesh with one index collector, then wraps it in an instance
		/// placed by meshMatrix, recording any customization or link under key 0 for
		/// CreateModelData.
		/// </summary>
		AssetModelData GetSubmeshData
        (
			AssetSubMesh assetSubMesh, AssetPackage assetPackage, mat4 meshMatrix, int[] lodLevels, 
			IMaterialCustomizationData? customizationData, ref int customMaterialId
        )
        {
			var data = new AssetModelData(default);
			CopyBuffer(assetPackage, data.Vertices, assetSubMesh.VerticesBufferViewIndex);
			CopyOptionalBuffer(assetPackage, data.Normals, assetSubMesh.NormalsBufferViewIndex);

			if (assetSubMesh.TextureCoordinatesBufferViewIndex is not null)
			{
				data.Uvs = [];

				// A vec3 UV buffer is cut to vec2 by cast, dropping the third component; any other
				// element type is copied directly.
				if (assetSubMesh.TextureCoordinatesBufferViewIndex is int uvBufferViewIndex)
				{
					var uvData = assetPackage.GetBufferData(uvBufferViewIndex);
					if (uvData.GetType().GetElementType() == typeof(vec3))
						data.Uvs.AddRange(((vec3[])uvData).Select(v => (vec2)v));
					else
						CopyBuffer(assetPackage, data.Uvs, uvBufferViewIndex);
				}
			}

			// Vertex colors are stored as AnimationVegetationColor, and the list is created only
			// when the submesh has a color buffer.
			if (assetSubMesh.VertexColorsBufferViewIndex is not null)
			{
				data.AnimationVegetationColor = [];
				CopyOptionalBuffer(assetPackage, data.AnimationVegetationColor, assetSubMesh.VertexColorsBufferViewIndex);
			}

			// An alternative material swaps in its own index, a partial material takes a fresh
			// custom id, no customization keeps the submesh's index, and any other type throws.
			var materialIndex = customizationData switch
			{
				AlternativeMaterial altMaterial => altMaterial.MaterialIndex,
				PlacedAssetPartialMaterial => Interlocked.Increment(ref customMaterialId),
				null => assetSubMesh.MaterialIndex,
				_ => throw new NotImplementedException()
			};
			var indexCollector = new Eltador.RendererApi.DataModel.IndexCollector(materialIndex);

			var indicesBufferContentType = assetPackage.AssetDefinition.BufferViews[assetSubMesh.IndicesBufferViewIndex].Type;
			// Short indices are read as unsigned and widened to int.
			if (indicesBufferContentType == BufferContentType.ShortElementArray)
			{
				List<short> indicesShortList = [];
				CopyBuffer(assetPackage, indicesShortList, assetSubMesh.IndicesBufferViewIndex);

				// For example a stored short of -1 becomes index 65535.
				indexCollector.Indices.AddRange(indicesShortList.Select(s => (int)(ushort)s));
			}
			else
				CopyBuffer(assetPackage, indexCollector.Indices, assetSubMesh.IndicesBufferViewIndex);

			// The LOD range spans the smallest to largest listed level, e.g. [2, 0, 1] gives 0 to
			// 2; a null or empty array leaves the collector's defaults.
			if (lodLevels is not null && lodLevels.Any())
			{
				indexCollector.LodStart = (uint)lodLevels.Min();
				indexCollector.LodEnd = (uint)lodLevels.Max();
			}

			data.IndexCollectors.Add(indexCollector);
			data.NumIndices = indexCollector.Indices.Count;

			var instance = new AssetModelData(default);
			if (customizationData is not null)
				instance.MaterialCustomizations[0] = (assetSubMesh.MaterialIndex, customizationData);
			if (assetSubMesh.MaterialCustomization is AssetCustomizationLinker.LinkMaterialCustomization linkCustomization)
				instance.LinkCustomizations[0] = linkCustomization;

			instance.Add(data, meshMatrix);
			return instance;
		}

		/// <summary>
		/// A null index leaves the destination untouched.
		/// </summary>
		protected static void CopyOptionalBuffer<T>(AssetPackage assetPackage, List<T> destination, int? bufferViewIndex)
		{
			// ReSharper disable once MergeIntoPattern - we need the expression assigned
			if (bufferViewIndex is { } concreteIndex)
				CopyBuffer(assetPackage, destination, concreteIndex);
		}

		/// <summary>
		/// Appends to the destination without clearing it.
		/// </summary>
		protected static void CopyBuffer<T>(AssetPackage assetPackage, List<T> destination, int bufferViewIndex)
		{
			destination.AddRange(assetPackage.GetBufferData<T>(bufferViewIndex));
		}

		/// <summary>
		/// A material the caller must register, returned by CreateModelData under the id the
		/// delegate assigned.
		/// </summary>
		public readonly struct NewMaterial
		{
			public int Id { get; init; }
			public string Filename { get; init; }
			public ExportedMaterial Material { get; init; }
			public IMaterialCustomizationData CustomizationData { get; init; }
		}

		/// <summary>
		/// The cache key uses only the file name, so two paths with the same file name under the
		/// same asset and source share one entry.
		/// </summary>
		public ExportedMaterial UnpackMaterial(Guid assetId, AssetSourceType source, string filepath, CancellationToken cancellationToken = default)
		{
			// The lock spans the whole unpack, including stream reads and texture writes, so
			// unpacks run one at a time.
			lock (_materialPackageCache)
			{
				return UnpackMaterial(assetId, source, Path.GetFileName(filepath), () => _fileSystemProvider.OpenRead(filepath), null, cancellationToken);
			}
		}

		public ExportedMaterial UnpackMaterial(Guid assetId, AssetSourceType source, AssetMaterialPackage materialPackage, CancellationToken cancellationToken = default)
		{
			lock (_materialPackageCache)
			{
				return UnpackMaterial(assetId, source, materialPackage.Filename, materialPackage.GetStream, null, cancellationToken);
			}
		}

		/// <summary>
		/// Exceptions raised while extracting textures are added to textureWarnings instead of
		/// propagating.
		/// </summary>
		public ExportedMaterial UnpackMaterial(Guid assetId, AssetSourceType source, AssetMaterialPackage materialPackage, ICollection<Exception> textureWarnings, CancellationToken cancellationToken = default)
		{
			lock (_materialPackageCache)
			{
				return UnpackMaterial(assetId, source, materialPackage.Filename, materialPackage.GetStream, textureWarnings, cancellationToken);
			}
		}

		/// <summary>
		/// On a hit returns a clone from the cache; on a miss unpacks and converts the package,
		/// extracts textures, caches the result and returns a clone. Callers must hold the cache
		/// lock.
		/// </summary>
		ExportedMaterial UnpackMaterial(Guid assetId, AssetSourceType source, string materialName, Func<Stream> packageStreamFactory, ICollection<Exception>? textureWarnings, CancellationToken cancellationToken)
		{
			var cacheKey = (assetId, source, materialName);
			if (_materialPackageCache.TryGetValue(cacheKey, out var cachedMaterial))
				return cachedMaterial.Clone();

			ExchangeableMaterialPackage materialPackage;
			using (var packageStream = packageStreamFactory())
				materialPackage = ExchangeableMaterialPacker.UnpackMaterialPackage(packageStream);
			
			var material = ExchangeableMaterialConverter.ConvertToExportedMaterialWithCoercedTransformation(materialPackage.Material);
			// A cache hit returns before this check, so cancellation only interrupts a fresh
			// unpack.
			cancellationToken.ThrowIfCancellationRequested();

			// A new GUID folder per unpack keeps same-named textures from different materials
			// apart; it is queued for deletion right after creation.
			var textureDir = Path.Combine(_applicationDirectories.Temporary, "AssetTextures", Guid.NewGuid().ToString());
			_fileSystemProvider.CreateDirectory(textureDir);
			_deletionQueue.AddDirectoryDeletion(textureDir);

			// Rewrites a texture reference to its extracted file: an empty path is skipped, an
			// exact key match is tried before the bare file name, and no match clears the path.
			// Exceptions are caught only when textureWarnings is given; otherwise they propagate.
			void ExtractTexture(ref string path)
			{
				void CopyTexture(ref string path, string foundPath)
				{
					// The trailing separator stops a sibling such as "AssetTexturesX" from passing
					// the prefix test, and a key like "..\x.png" resolves outside the folder, so
					// the reference is cleared and nothing is written.
					var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(textureDir)) + Path.DirectorySeparatorChar;
					var targetPath = Path.GetFullPath(Path.Combine(textureDir, foundPath));
					if (!targetPath.StartsWith(baseDir, StringComparison.Ordinal))
					{
						path = string.Empty;
						return;
					}

					path = Path.Combine(textureDir, foundPath);
					_fileSystemProvider.WriteAllBytes(path, materialPackage.Textures[foundPath]);
				}

				if (string.IsNullOrEmpty(path))
					return;

				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					if (materialPackage.Textures.ContainsKey(path))
					{
						CopyTexture(ref path, path);
					}
					else
					{
						var fileName = Path.GetFileName(path);
						if (materialPackage.Textures.ContainsKey(fileName))
						{
							CopyTexture(ref path, fileName);
						}
						else
						{
							path = string.Empty;
						}
					}
				}
				catch (Exception ex) when (textureWarnings is not null)
				{
					textureWarnings.Add(ex);
				}
			}

			// ExtractTexture rewrites the File fields of this local through ref, and the local is
			// then assigned back to material.Texture.
			var texture = material.Texture;
			ExtractTexture(ref texture.BumpTexture.File);
			ExtractTexture(ref texture.DiffuseTexture.File);
			ExtractTexture(ref texture.MaskTexture.File);
			ExtractTexture(ref texture.RoughnessTexture.File);
			material.Texture = texture;

			// Later hits reuse these extracted files without rewriting them.
			_materialPackageCache[cacheKey] = material;

			return material.Clone();
		}

		protected void ClearMaterialCache()
		{
			lock (_materialPackageCache)
			{
				_materialPackageCache.Clear();
			}
		}
		
		/// <summary>
		/// The next unpack for this key extracts the textures again into a new folder.
		/// </summary>
		public void UncacheMaterial(Guid assetId, AssetSourceType source, string materialName)
		{
			lock (_materialPackageCache)
			{
				_materialPackageCache.Remove((assetId, source, materialName));
			}
		}

		/// <summary>
		/// Returns a material id and a flag; when the flag is false, CreateModelData unpacks the
		/// material and lists it as new.
		/// </summary>
		public delegate (int, bool) GetMaterialId(Guid assetId, AssetSourceType source, string materialName, IMaterialCustomizationData? customizationData);
	}
}
