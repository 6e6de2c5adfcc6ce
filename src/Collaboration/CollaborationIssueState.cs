/*
 * Defines issue states as value objects identified only by an integer Id. Equality, hashing and
 * ordering all use Id, so two states with the same Id but different names or colors count as
 * equal. Four built-in states and an Unknown fallback read their localized names on each access.
 * The public constructor takes a fixed name, for states that come from elsewhere, such as
 * deserialized data.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration
{
    using Localization = Eltador.Localization.Collaboration;

    [System.Diagnostics.DebuggerDisplay("Issue state: {Name}")]
    public class CollaborationIssueState : IEquatable<CollaborationIssueState>, IComparable<CollaborationIssueState>, IComparable
    {
        private readonly Func<string> _nameSource;
        private readonly string _name;

        public int Id { get; }

        /// <summary>
        /// Built-in states resolve the name through _nameSource on every read, so a changed
        /// localization appears on the next access. Instances made by the public constructor return
        /// the fixed _name.
        /// </summary>
        public string Name => _nameSource != null ? _nameSource.Invoke() : _name;

        public SKColor Color { get; }

        public static CollaborationIssueState New { get; } =
            new(0, () => Localization.Issue_StateNew_Name, SKColor.Parse("#FF7800"));

        public static CollaborationIssueState Open { get; } =
            new(1, () => Localization.Issue_StateOpen_Name, SKColor.Parse("#DBD657"));

        public static CollaborationIssueState Done { get; } =
            new(2, () => Localization.Issue_StateDone_Name, SKColor.Parse("#27A764"));

        public static CollaborationIssueState Removed { get; } =
            new(3, () => Localization.Issue_StateRemoved_Name, SKColor.Parse("#EF3604"));

        /// <summary>
        /// Id -1 is not in EltadorStates, which holds only New, Open, Done and Removed. The
        /// serializer's state converter returns this instance for ids it cannot find.
        /// </summary>
        public static CollaborationIssueState Unknown { get; } =
            new(-1, () => Localization.Issue_StateUnknown_Name, SKColor.Parse("#969696"));

        public static IReadOnlyList<CollaborationIssueState> EltadorStates { get; } = new[]
        {
            New,
            Open,
            Done,
            Removed
        };

        public CollaborationIssueState(int id, string name, SKColor color)
        {
            Id = id;
            Color = color;
            _name = name ?? throw new ArgumentNullException(nameof(name));
        }

        private CollaborationIssueState(int id, Func<string> nameSource, SKColor color)
        {
            Id = id;
            Color = color;
            _nameSource = nameSource;
        }

        /// <summary>
        /// Objects of any other type fall back to object's reference equality.
        /// </summary>
        public override bool Equals(object obj) =>
             obj is CollaborationIssueState state ? Equals(state) : base.Equals(obj);

        public override int GetHashCode() => Id;

        public bool Equals(CollaborationIssueState other) => other != null && Id == other.Id;

        /// <summary>
        /// A null other sorts before this instance (result 1). For example, Open (1) compared with
        /// Done (2) gives -1.
        /// </summary>
        public int CompareTo(CollaborationIssueState other) =>
            other != null ? Id.CompareTo(other.Id) : 1;

        /// <summary>
        /// Non-state objects, and null, throw ArgumentException here instead of following the typed
        /// overload's null rule.
        /// </summary>
        int IComparable.CompareTo(object obj) => CompareTo(obj as CollaborationIssueState ??
                                                           throw new ArgumentException(
                                                               "Object is not a CollaborationIssueState."));
    }
}
