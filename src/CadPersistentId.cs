using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;

namespace Eltador.ViewModels;

/// <summary>
/// String keys that reference a CAD item. Two IDs are equal when all keys match in order.
/// </summary>
[System.Serializable]
public readonly struct CadPersistentId : IEquatable<CadPersistentId>
{
	/// <summary>
	/// Null in a default-constructed struct; read through UniqueKeys, which gives an empty array then.
	/// </summary>
	[JsonProperty]
	private readonly string[] _uniqueKeys = System.Array.Empty<string>();

	private string[] UniqueKeys => _uniqueKeys ?? System.Array.Empty<string>();

	public CadPersistentId(IEnumerable<string> uniqueKeys)
		: this(uniqueKeys.ToArray()) { }

	/// <summary>
	/// Stores the array without copying, and ToArray returns that same array. Mutating either array
	/// changes the id's equality and hash.
	/// </summary>
	[JsonConstructor]
	public CadPersistentId(string[] uniqueKeys)
	{
		_uniqueKeys = uniqueKeys;
	}

	public bool IsEmpty => UniqueKeys.Length == 0;

	/// <summary>
	/// Keys are compared ordinally and in order, so a reordered set of the same keys is a different
	/// id.
	/// </summary>
	public bool Equals(CadPersistentId persistentId)
	{
		if (UniqueKeys.Length != persistentId.UniqueKeys.Length)
		{
			return false;
		}

		for (int i = 0; i < UniqueKeys.Length; i++)
		{
			if (UniqueKeys[i] != persistentId.UniqueKeys[i])
			{
				return false;
			}
		}

		return true;
	}

	public override bool Equals([NotNullWhen(true)] object? other)
	{
		if (other is CadPersistentId id)
		{
			return Equals(id);
		}

		return false;
	}

	/// <summary>
	/// The hash is built from the keys in order, which keeps it consistent with Equals.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = default(HashCode);

		foreach (var key in UniqueKeys)
		{
			hash.Add(key);
		}

		return hash.ToHashCode();
	}

	public string[] ToArray()
	{
		return UniqueKeys;
	}

	/// <summary>
	/// Joined with commas for display only. Keys that contain commas can produce the same text for
	/// different ids.
	/// </summary>
	public override string ToString()
	{
		return string.Join(",", UniqueKeys);
	}

	public static bool operator ==(CadPersistentId left, CadPersistentId right)
		=> left.Equals(right);

	public static bool operator !=(CadPersistentId left, CadPersistentId right)
		=> !(left == right);
}
