/*
 * Resolves an RPC Guid to an RpcReplacement naming the model to render and how to place it. The
 * first lookup loads the renderer's RPC mappings and three XML files from Data/Assets into tables
 * keyed by Guid or category. Get tries the sample-content table by Guid, then the category the
 * renderer reports, then a coarse people or foliage fallback. A name starting with RandomPrefix is
 * then narrowed to one model of that category using a seed hashed from the RPC's name. Any final
 * name found in RpcAssetReplacementMap gets its identifier.
 */
using Eltador.Helper;
using Eltador.RendererApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Eltador.ViewModels.Renderer;

public class RpcParser {
    // things given to me (on behalf)
    private readonly IEltadorInstance _instance;
    private readonly ILogger _logger;

    // bunch of data collected on load
    private Dictionary<string, RpcReplacement> _sampleContentMappings;
    private Dictionary<string, RpcReplacement> _categoryMappings;  
    /// <summary>
    /// Also acts as the loaded flag: Initialize loads only while this is null. GetRpcMappings
    /// returns an empty dictionary instead of null when the renderer query fails, so a failed query
    /// is not retried.
    /// </summary>
    private Dictionary<string, RpcApiMapping> _rpcApiMappings;
    
    private static readonly XmlSerializer RpcMappingsSerializer = new(typeof(RpcMappingsList));
    private static readonly XmlSerializer CategoryMappingsSerializer = new(typeof(CategoryMappingsList));
    private static readonly XmlSerializer EltadorCategoriesSerializer = new(typeof(EltadorCategories));
   
    private readonly Dictionary<string, List<string>> _eltadorModelsPerCategory = new();

    //Fallback element to return in the RPCParser.Get in case a given element was not replaced by the renderer
    //It is just empty which const old behavior;
    private static readonly RpcReplacement EmptyReplacement = new RpcReplacement();
    //Fallbacks for foliage and people in case no sample content was replaced by the renderer and a RPC e.g. prefab cannot be found any more.    
    private static readonly RpcReplacement RandomPeople = new RpcReplacement() {  Name = RandomPrefix + "People", FitAabb=false, RandomRotation=false};
    /// <summary>
    /// Both fallback names start with RandomPrefix, so Get never hands out these shared objects
    /// itself: it copies them and picks a model from the "People" or "Tree" category. Trees are
    /// fitted to their bounds and randomly rotated; people are neither.
    /// </summary>
    private static readonly RpcReplacement RandomTree = new RpcReplacement() { Name = RandomPrefix + "Tree", FitAabb = true, RandomRotation=true};
    //\fallbacks

    public RpcParser(IEltadorInstance instance, ILogger logger) {
        _instance = instance;
        _logger = logger;
    }

    private void Initialize() {
        if (_rpcApiMappings == null) {
            using (_logger.BeginScope("Start LoadMappingDictionary", "End LoadMappingDictionary")) {
                LoadMappingDictionary();
            }
        }
    }

    /// <summary>
    /// Category defaults must be loaded before the sample-content loop, which reads them. Each
    /// FileStream uses FileMode.Open, so a missing file throws.
    /// </summary>
    private void LoadMappingDictionary() {
        _rpcApiMappings = GetRpcMappings();
        _logger.LogInformation("End GetRpcMappings");

        var categoryMappingFilePath = Path.Combine(AppContext.BaseDirectory, "Data", "Assets", "category_mappings.xml");
        using (var fileStream = new FileStream(categoryMappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            var mappingList = (CategoryMappingsList)CategoryMappingsSerializer.Deserialize(fileStream);
            var list = mappingList.Mappings;
            _categoryMappings = list.ToDictionary(x => x.Category, x => new RpcReplacement {
                Name = x.Modelfilename,
                FitAabb = x.FitAabb,
                RandomRotation = x.RandomRotation
            });
        }

        var rpcMappingFilePath = Path.Combine(AppContext.BaseDirectory, "Data", "Assets", "rpc_mappings_revit_sample_content.xml");
        using (var fileStream = new FileStream(rpcMappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            var mappingList = (RpcMappingsList)RpcMappingsSerializer.Deserialize(fileStream);
            var list = mappingList.Mappings;
            _sampleContentMappings = new Dictionary<string, RpcReplacement>(list.Count);
            foreach (var rpcMapping in list) {
                var modelfilename = rpcMapping.Modelfilename;
                var fitAabb = true;
                var randomRotation = false;
                if (_categoryMappings.TryGetValue(rpcMapping.Category, out var replacement)) {
                    // An explicit Modelfilename wins, while the flags always come from the
                    // category. Example: an entry with an empty Modelfilename in a category mapped
                    // to "Random__Tree" stores Name "Random__Tree", which Get later resolves
                    // randomly.
                    if (string.IsNullOrEmpty(modelfilename)) {
                        modelfilename = replacement.Name;
                    }
                    fitAabb = replacement.FitAabb;
                    randomRotation = replacement.RandomRotation;
                }
                // Add throws on a repeated Guid string. Keys compare ordinally, so callers must
                // pass Guid strings in the same letter case as the XML.
                _sampleContentMappings.Add(rpcMapping.Guid, new RpcReplacement {
                    Name = modelfilename,
                    FitAabb = fitAabb,
                    RandomRotation = randomRotation
                });
            }
        }

        var eltadorCategoryMappingFilePath = Path.Combine(AppContext.BaseDirectory, "Data", "Assets", "eltador_categories.xml");
        using (var fileStream = new FileStream(eltadorCategoryMappingFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            var mappingList = (EltadorCategories)EltadorCategoriesSerializer.Deserialize(fileStream);
            var eltadorCategories = mappingList.EltadorModels;

            // to break circular dependencies
            // this code expands all eltador categories up to 5 mixed in categories deep
            
            // get a dict of categories and link it to a tuple of file lists and sub cat lists
            var newEltadorCategories = eltadorCategories.ToDictionary(x => x.Category, x => new Tuple<List<string>, List<string>>(x.ModelFiles, x.Subcategories));  
            
            // the idea here is to pull out all the model files in each category into a new dictionary we will replace each 5 times
            const int depthOfCategoriesHandled = 5; 
            var tempEltadorCategories = new Dictionary<string, Tuple<List<string>, List<string>>>();
            // Each pass appends the files of every category's subcategories and replaces its
            // subcategory list with theirs, reading only the previous pass's values, so reach
            // doubles. For the chain A→B→C→D, pass 1 gives A files a,b and subs [C], and pass 2
            // gives a,b,c,d. Five passes cover 31 levels. Cycles or shared subcategories add
            // repeated files, which then weigh more in the random pick.
            for (int i=0; i<depthOfCategoriesHandled; ++i)
            {
                foreach (var categoryKey in newEltadorCategories.Keys)
                {
                    // Copy the file list, because appending into the original would alter values
                    // that other categories still read during this pass.
                    var newValue = new Tuple<List<string>, List<string>>(newEltadorCategories[categoryKey].Item1.Select(x => x).ToList(), new List<string>());
                    foreach (var modelFiles in newEltadorCategories[categoryKey].Item2)
                    {
                        // Every subcategory name must be a defined category; otherwise the indexer
                        // throws KeyNotFoundException and loading stops.
                        newValue.Item1.AddRange(newEltadorCategories[modelFiles].Item1);
                        newValue.Item2.AddRange(newEltadorCategories[modelFiles].Item2);
                    }
                    tempEltadorCategories.Add(categoryKey, newValue);
                }

                // put back values
                newEltadorCategories.Clear();
                foreach (var item in tempEltadorCategories)
                {
                    newEltadorCategories.Add(item.Key, item.Value);
                }
                tempEltadorCategories.Clear();
            }         
            
            // save all model files lists to new dictionary
            foreach (var key in newEltadorCategories.Keys)
            {
                _eltadorModelsPerCategory.Add(key, newEltadorCategories[key].Item1);
            }
        }
    }

    /// <summary>
    /// Holds a disposable API scope for the length of the query. An unavailable RPC API or a
    /// non-success result gives an empty table, so category matches then all miss.
    /// </summary>
    private Dictionary<string, RpcApiMapping> GetRpcMappings() {
        using var scope = _instance.BeginApiScope();
        if (!scope.TryGetRpcApi(out var rpcApi)) {
            return new Dictionary<string, RpcApiMapping>();
        }

        var result = rpcApi.GetRpcMappings(out var mappings);
        if (result != EltadorResult.Success) {
            return new Dictionary<string, RpcApiMapping>();
        }

        return mappings;
    }

    public RpcReplacement Get(string guid) {
        Initialize();
        if (TryExactMatch(guid, out var replacement) || TryCategoryMatch(guid, out replacement)) {
            // Table entries are shared, so a random entry is copied before GetRandomModel rewrites
            // its Name. Without the copy, the first pick would be stored back and handed to every
            // later Guid.
            if (replacement.Name.StartsWith(RandomPrefix)) {
                replacement = new RpcReplacement {
                    Name = replacement.Name,
                    FitAabb = replacement.FitAabb,
                    RandomRotation = replacement.RandomRotation
                };
                GetRandomModel(guid, replacement);
            }
            // Keyed on the final name, so for non-random matches this writes onto the shared table
            // entry. The value depends only on Name, so repeated writes agree.
            if (RpcAssetReplacementMap.AssetReplacementIdByRpcName.TryGetValue(replacement.Name, out var replacementId))
            {
                replacement.Identifier = replacementId;
            }
            return replacement;
        }
        else {
            return EmptyReplacement;
        }
    }

    private bool TryExactMatch(string guid, out RpcReplacement replacement) {
        if (_sampleContentMappings.TryGetValue(guid, out replacement)) {
            return true;
        }

        return false;
    }

    private bool TryCategoryMatch(string guid, out RpcReplacement replacement) {
        if (_rpcApiMappings.TryGetValue(guid, out RpcApiMapping apiMapping)) {
            var category = apiMapping.Category;
            if (_categoryMappings.TryGetValue(category, out replacement)) {
                return true;
            }
            else if (TryCoarseCategoryMatch(guid, out replacement)) {
                return true;
            }
        }

        replacement = EmptyReplacement;
        return false;
    }

    private bool TryCoarseCategoryMatch(string guid, out RpcReplacement replacement) {
        if (_rpcApiMappings.TryGetValue(guid, out RpcApiMapping apiMapping)) {
            var category = apiMapping.Category;
            // Contains is ordinal and case-sensitive. People are tested before foliage, so a
            // category holding both "People" and "Tree" gets random people.
            if (category.Contains("People") || category.Contains("Walking")) {
                replacement = RandomPeople;
                return true;
            }
            else if (IsFoliageCategory(category)) {
                replacement = RandomTree;
                return true;
            }
        }
        //since this method is called by TryCatergoryMatch only 
        //no fallback needed as this case is handled explicitly by the TryCatergoryMatch
        replacement = EmptyReplacement;
        return false;
    }

    private bool IsFoliageCategory(string category) {
        return category.Contains("Tree") || category.Contains("Plant") || category.Contains("Shrub") || category.Contains("Grass");
    }

    public bool IsFoliage(string guid) {
        Initialize();
        return _rpcApiMappings.TryGetValue(guid, out RpcApiMapping apiMapping) 
            && IsFoliageCategory(apiMapping.Category);
    }
    private const string RandomPrefix = "Random__";
    /// <summary>
    /// Strips the prefix to get the category, e.g. "Random__Tree" gives "Tree"; an unknown category
    /// leaves Name unchanged. The list must be non-empty, since Next(0) returns 0 and indexing an
    /// empty list throws.
    /// </summary>
    private void GetRandomModel(string guid, RpcReplacement replacement) {
        string category = replacement.Name.Substring(RandomPrefix.Length);
        if (_eltadorModelsPerCategory.TryGetValue(category, out List<string> models)) {
            Random random = new Random(GetRandomSeed(guid));
            replacement.Name = models[random.Next(models.Count)];
        }
    }

    /// <summary>
    /// Seeding by the renderer's RPC name ties the pick to that name rather than to the Guid. The
    /// Guid string is used only when the renderer has no mapping for it.
    /// </summary>
    private int GetRandomSeed(string rpcGuid) {
        if (_rpcApiMappings.TryGetValue(rpcGuid, out RpcApiMapping apiMapping)) {
            return HashHelper.GetDeterministicHashCode(apiMapping.Name);
        }

        return HashHelper.GetDeterministicHashCode(rpcGuid);
    }
}
