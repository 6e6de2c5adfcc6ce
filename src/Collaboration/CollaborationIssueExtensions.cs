/*
 * Helpers on collaboration issues: a test for unsaved issues, resource Guids taken from the
 * default viewport, and reflection over publicly settable properties declared directly on the
 * issue type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eltador.ViewModels.Collaboration;

public static class CollaborationIssueExtensions
{
    public static bool IsNewIssue(this ICollaborationIssue issue)
    {
        // An Id of 0 marks an issue that has not been stored yet.
        return issue.Id == 0;
    }

    public static IEnumerable<Guid> GetResourceGuids<T>(this T issue) where T : ICollaborationIssue
    {
        // Empty when the issue has no default viewport.
        return issue.DefaultViewport?.GetResourceGuids() ?? Enumerable.Empty<Guid>();
    }

    /// <summary>
    /// Provides all settable properties of an <see cref="ICollaborationIssue"/>.
    /// </summary>
    public static PropertyInfo[] GetWriteableProperties<T>() where T: ICollaborationIssue => 
        typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).
            Where(p => p.SetMethod?.IsPublic ?? false).ToArray();
}
