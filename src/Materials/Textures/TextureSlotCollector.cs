/*
 * Registry of the texture slots of one material editor, keyed by the static type each slot
 * registers under, so there is at most one slot per type. Slots are held through weak references.
 * Every lookup first calls PurgeSubscribers, which drops collected slots and returns strong
 * references for that call. Property changes of registered slots are forwarded through
 * PropertyOfCollectedSlotChanged. Albedo changes are also turned into a PropertyChanged for
 * IsAlbedoAvailableAsBackingSlot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Eltador.ViewModels.Materials.Textures
{
	public class TextureSlotCollector : ITextureSlotCollector, INotifyPropertyChanged
	{
		private readonly Dictionary<Type, WeakReference<TextureSlotBase>> _subscribedSlots;

		/// <summary>
		/// Per-type subscription lifetimes; disposing one detaches the forwarding handler of that
		/// slot.
		/// </summary>
		private readonly Dictionary<Type, WeakSubscriptionLifetime> _lifetimes = new Dictionary<Type, WeakSubscriptionLifetime>();

		public event PropertyChangedEventHandler PropertyOfCollectedSlotChanged;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsAlbedoAvailableAsBackingSlot
		{
			get
			{
				// Requires an enabled slot registered as AlbedoTextureSlot that holds an image and
				// no video.
				if (TryGetSlot<AlbedoTextureSlot>(out var textureSlot) && textureSlot.IsEnabled.ActiveValue && textureSlot.OriginalImage != null)
				{
					return !textureSlot.HoldsVideoTexture;
				}
				return false;
			}
		}

		public TextureSlotCollector()
		{
			_subscribedSlots = new Dictionary<Type, WeakReference<TextureSlotBase>>();
			PropertyOfCollectedSlotChanged += delegate(object sender, PropertyChangedEventArgs args)
			{
				// Only changes to the albedo slot's IsEnabled and OriginalImage raise the
				// notification.
				if (((TextureSlotBase)sender).SlotType == TextureSlotType.Albedo && (args.PropertyName == "IsEnabled" || args.PropertyName == "OriginalImage"))
				{
					this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsAlbedoAvailableAsBackingSlot"));
				}
			};
		}

		private Dictionary<Type, TextureSlotBase> PurgeSubscribers()
		{
			Dictionary<Type, TextureSlotBase> dictionary = new Dictionary<Type, TextureSlotBase>();
			// Iterates over a copy so entries can be removed from the dictionary inside the loop.
			foreach (KeyValuePair<Type, WeakReference<TextureSlotBase>> item in _subscribedSlots.ToArray())
			{
				if (item.Value.TryGetTarget(out var target))
				{
					dictionary.Add(item.Key, target);
				}
				else
				{
					_subscribedSlots.Remove(item.Key);
				}
			}
			return dictionary;
		}

		public void RegisterSlot<T>(T textureSlot) where T : TextureSlotBase
		{
			// Registering a second slot of the same type replaces the first and detaches its
			// forwarding.
			if (TryGetSlot<T>(out var existingSlot))
			{
				UnregisterSlot(existingSlot);
			}
			// The key is the compile-time T; a MaskTextureSlot passing itself as this registers
			// under MaskTextureSlot.
			Type slotClass = typeof(T);
			_lifetimes[slotClass] = new WeakSubscriptionLifetime();
			PropertyChangedWeakEventManager.AddHandler(textureSlot, RaisePropertyOfCollectedSlotChanged, _lifetimes[slotClass]);
			_subscribedSlots.Add(slotClass, new WeakReference<TextureSlotBase>(textureSlot));
		}

		public void UnregisterSlot<T>(T textureSlot) where T : TextureSlotBase
		{
			Type slotClass = typeof(T);
			// The indexer throws KeyNotFoundException when nothing is registered for T.
			_lifetimes[slotClass].Dispose();
			_lifetimes.Remove(slotClass);
			_subscribedSlots.Remove(slotClass);
		}

		private void RaisePropertyOfCollectedSlotChanged(object sender, PropertyChangedEventArgs args)
		{
			this.PropertyOfCollectedSlotChanged?.Invoke(sender, args);
		}

		public virtual ICollection<AlbedoAwareTextureSlot> GetSlotsBackedByAlbedo()
		{
			List<AlbedoAwareTextureSlot> list = new List<AlbedoAwareTextureSlot>();
			foreach (TextureSlotBase value in PurgeSubscribers().Values)
			{
				if (value is AlbedoAwareTextureSlot { IsBackedByAlbedo: not false } albedoAwareTextureSlot)
				{
					list.Add(albedoAwareTextureSlot);
				}
			}
			return list;
		}

		public ICollection<TextureSlotBase> GetActiveSlotsWithSharedFile(string textureFilePath)
		{
			// File paths are compared with exact, case-sensitive string equality.
			return PurgeSubscribers().Values.Where((TextureSlotBase slot) => slot.IsEnabled.ActiveValue && slot.FilePath == textureFilePath).ToList();
		}

		public bool TryGetSlot<T>(out T textureSlot) where T : TextureSlotBase
		{
			if (PurgeSubscribers().TryGetValue(typeof(T), out var value))
			{
				textureSlot = (T)value;
				return true;
			}
			textureSlot = null;
			return false;
		}

		public bool TryGetSlot(TextureSlotType slotType, out TextureSlotBase textureSlot)
		{
			Dictionary<Type, TextureSlotBase> dictionary = PurgeSubscribers();
			// Returns the first slot with that SlotType in the dictionary's enumeration order.
			textureSlot = dictionary.Values.FirstOrDefault((TextureSlotBase slot) => slot.SlotType == slotType);
			return textureSlot != null;
		}
	}
}
