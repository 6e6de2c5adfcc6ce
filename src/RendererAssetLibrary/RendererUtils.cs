/*
 * Builds a filtered copy of an exported model tree. FilterWorldModel first marks every id on the
 * root-to-leaf paths of the entries to delete. RemoveChildren then walks down from the root,
 * rebuilding marked nodes without the children listed for deletion and with any children that
 * pathsToAdd asks to copy from copyInstance. TryGetChildInstance finds those children by id.
 * Unmarked nodes are shared unchanged unless a copyInstance is given, in which case they are
 * rebuilt the same way.
 */
using Eltador.Cad.ExportedWorld;
using Eltador.WorldExport;

namespace Eltador.ViewModels.RendererAssetLibrary;

internal static class RendererUtils
{
    public static (ExportedModelInstance, IEnumerable<(EntityPath path, ExportId parent)>) FilterWorldModel(
        ExportedModelInstance originalInstance,
        Dictionary<ExportId, (EntityPath path, ExportId parent)> pathsToDelete,
        ExportedModelInstance copyInstance = null,
        Dictionary<ExportId, List<ExportId>> pathsToAdd = null)
    {
        // Example: take root A with child B, which has child C. An entry keyed by C's id whose
        // path is A/B/C marks A, B and C, so A and B are rebuilt and B drops C.
        var deletionHierachy = new HashSet<ExportId>(pathsToDelete.Values.SelectMany(ep => ep.path.ToTreePath().PathFromRootToLeaf));
        HashSet<ExportedModelInstance> visited = new();
        Dictionary<ExportedModelInstance, ExportedModelInstance> filtered = new();
        // A second visit to an instance yields its rebuilt copy when there is one, otherwise the
        // instance as it stands.
        ExportedModelInstance RemoveChildren(ExportedModelInstance modelInstance)
        {
            // avoid duplication of subtrees e.g. when instancing multi-user models
            if (!visited.Add(modelInstance))
                return filtered.TryGetValue(modelInstance, out var done) ? done : modelInstance;
            
            if (!deletionHierachy.Contains(modelInstance.Id))
            {
                // With a copyInstance, unmarked nodes are rebuilt too, so pathsToAdd can reach
                // them. Without one, the node and its whole subtree are returned as they are.
                if (copyInstance != null)
                {
                    var filteredChildInstances = modelInstance.Definition.SubInstances.ToList();
                    // Filter
                    foreach (var child in modelInstance.Definition.SubInstances)
                    {
                        if (pathsToDelete.ContainsKey(child.Id))
                            filteredChildInstances.Remove(child);
                    }
                    // Add
                    if (pathsToAdd != null)
                    {
                        if (pathsToAdd.TryGetValue(modelInstance.Id, out var childIdsToAdd))
                        {
                            foreach (var childId in childIdsToAdd)
                            {
                                if (TryGetChildInstance(copyInstance, childId, out var childToAdd))
                                {
                                    filteredChildInstances.Add(childToAdd);
                                }
                            }
                            // The entry is removed from the caller's dictionary once applied, so
                            // each parent's additions are inserted at most once.
                            pathsToAdd.Remove(modelInstance.Id);
                        }
                    }
                    
                    // Recursion runs after filtering, so deleted children are never walked, and
                    // added ones are filtered in turn.
                    return filtered[modelInstance] = modelInstance with { Definition = modelInstance.Definition with { SubInstances = filteredChildInstances.Select(RemoveChildren).ToArray() } };
                }
                
                return modelInstance;
            }
            
            List<ExportedModelInstance> childInstances = modelInstance.Definition.SubInstances.ToList();
            
            foreach (var child in modelInstance.Definition.SubInstances)
            {
                if (pathsToDelete.ContainsKey(child.Id))
                    childInstances.Remove(child);
            }
            
            if (pathsToAdd!=null)
            {
                if (pathsToAdd.TryGetValue(modelInstance.Id, out var childIdsToAdd))
                {
                    foreach (var childId in childIdsToAdd)
                    {
                        if (TryGetChildInstance(copyInstance, childId, out var childToAdd))
                        {
                            childInstances.Add(childToAdd);
                        }
                    }
                    pathsToAdd.Remove(modelInstance.Id);
                }
            }
            
            
            return filtered[modelInstance] = modelInstance with { Definition = modelInstance.Definition with { SubInstances = childInstances.Select(RemoveChildren).ToArray() } };
        }
        
        
        //RemoveChildren will remove the desired childrens from the World
        return (RemoveChildren(originalInstance), pathsToDelete.Values);
    }
    
    /// <summary>
    /// Searches the copy tree depth-first, checking each node before its children, and returns the
    /// first instance whose id matches.
    /// </summary>
    private static bool TryGetChildInstance(ExportedModelInstance model, ExportId id, out ExportedModelInstance instance)
    {
            if (model.Id == id)
            {
                instance = model;
                return true;
            }
            foreach (var child in model.Definition.SubInstances)
            {
                if(TryGetChildInstance(child, id, out instance))
                    return true;
            }

            instance = null;
            return false;
    }

}
