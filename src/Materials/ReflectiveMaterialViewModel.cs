/*
 * Abstract base for reflective materials, holding roughness, metallic and specular settings and an
 * optional roughness texture slot. Property changes on that slot are raised again as a
 * RoughnessTexture change. UpdateLockStates locks Specular from Metallic, and EndLoading refreshes
 * IsMetallicSettingEnabled before the base finishes loading.
 */
namespace Eltador.ViewModels.Materials
{
	using System;
	using System.ComponentModel;
	using Eltador.EltadorSettings;
	using Eltador.ViewModels.Materials.Textures;

	public abstract class ReflectiveMaterialViewModel : MaterialViewModelBase
	{
		public RoughnessTextureSlot RoughnessTexture { get; }

		public ICurrentSingleSetting<double> Roughness { get; }

		public ICurrentSingleSetting<double> Metallic { get; }

		public ICurrentSingleSetting<double> Specular { get; }

		private bool _isMetallicSettingEnabled = true;

		public bool IsMetallicSettingEnabled
		{
			get => _isMetallicSettingEnabled;
			set => SetProperty(ref _isMetallicSettingEnabled, value);
		}

		protected ReflectiveMaterialViewModel(RoughnessTextureSlot? roughnessTextureModel)
		{
			// When no slot is given, RoughnessTexture stays unset and no handler is added;
			// ResetUiState uses ?. for that case.
			if (roughnessTextureModel is not null)
			{
				RoughnessTexture = roughnessTextureModel;

				PropertyChangedWeakEventManager.AddHandler(
					RoughnessTexture,
					OnRoughnessTexturePropertyChanged,
					this);
			}

			Roughness = this.CreateSetting<double>("Roughness");
			Metallic = this.CreateSetting<double>("Metallic");
			Specular = this.CreateSetting<double>("Specular");
		}

		private void OnRoughnessTexturePropertyChanged(
			object? sender,
			PropertyChangedEventArgs e)
		{
			this.RaisePropertyChanged(nameof(RoughnessTexture));
		}

		public void ApplyPresetsForClearCoatMaterial()
		{
			// A preset is applied only when both the active and serialized values are 0: Metallic
			// becomes 1 and Roughness becomes 0.5.
			if (Metallic.ActiveValue.Equals(0))
			{
				if (Metallic.SerializedValue.Equals(0))
				{
					Metallic.SerializedValue = 1;
				}
			}

			if (Roughness.ActiveValue.Equals(0))
			{
				if (Roughness.SerializedValue.Equals(0))
				{
					Roughness.SerializedValue = 0.5f;
				}
			}
		}

		public override void UpdateLockStates()
		{
			// Specular is locked once Metallic's active value reaches 1, so 1.0 locks it and 0.9
			// does not; 0.5 is passed along with the lock.
			Specular.SetLockedState(Metallic.ActiveValue >= 1, 0.5);
		}

		public override void ResetUiState()
		{
			this.RoughnessTexture?.ResetUiState();
		}

		protected override void EndLoading()
		{
			// The IsMetallicSettingEnabled change is raised before the base class ends loading.
			this.RaisePropertyChangedEvents();
			base.EndLoading();
		}

		private void RaisePropertyChangedEvents()
		{
			this.RaisePropertyChanged(nameof(this.IsMetallicSettingEnabled));
		}
	}
}
