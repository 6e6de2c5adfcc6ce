/*
 * Holds editable translation, rotation and scale values for an asset and converts between them and
 * a 4x4 matrix through the renderer's interaction API. UpdateTransformation decomposes a matrix
 * and writes rounded values into the properties, each of which raises its own change notification.
 * ComposeTransformationMatrix builds a matrix from given vectors and throws if the API is
 * unavailable or the call fails. The setters enforce ranges and throw ArgumentOutOfRangeException
 * outside them.
 */
using System;
using System.Runtime.CompilerServices;
using Eltador.Renderer;
using Eltador.RendererApi;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public class AssetTransformationViewModel : ObservableObject
    {
        private readonly IEltadorInstance _instance;

        private const int FullCircleDegrees = 360;
        private const float MinScalingFactor = 1;
        private const float MaxScalingFactor = 10000000;

        /// <summary>
        /// Scale is kept as a percentage, so 100 means unit scale.
        /// </summary>
        private float _scaleValue = 100;
        private float _xTranslateValue;
        private float _yTranslateValue;
        private float _zTranslateValue;
        private float _xRotationValue;
        private float _yRotationValue;
        private float _zRotationValue;

        public float XTranslateValue
        {
            get => _xTranslateValue;
            set => SetProperty(ref _xTranslateValue, value);
        }

        public float YTranslateValue
        {
            get => _yTranslateValue;
            set => SetProperty(ref _yTranslateValue, value);
        }

        public float ZTranslateValue
        {
            get => _zTranslateValue;
            set => SetProperty(ref _zTranslateValue, value);
        }

        public float XRotationValue
        {
            get => _xRotationValue;
            set => SetRotationProperty(ref _xRotationValue, value);
        }

        public float YRotationValue
        {
            get => _yRotationValue;
            set => SetRotationProperty(ref _yRotationValue, value);
        }

        public float ZRotationValue
        {
            get => _zRotationValue;
            set => SetRotationProperty(ref _zRotationValue, value);
        }

        public float ScaleValue
        {
            get => _scaleValue;
            set
            {
                // Both bounds are inclusive, so values from 1 to 10,000,000 percent are accepted.
                if (value < MinScalingFactor || value > MaxScalingFactor)
                {
                    throw new ArgumentOutOfRangeException(nameof(ScaleValue));
                }

                SetProperty(ref _scaleValue, value);
            }
        }

        public AssetTransformationViewModel(IEltadorInstance instance)
        {
            _instance = instance;
        }

        private void SetRotationValues(GlmSharp.vec3 rotation)
        {
            static float RoundTransformValue(float transformValue)
            {
                // Rotations keep one decimal place, for example 45.06 becomes 45.1.
                return (float)Math.Round(transformValue, 1);
            }

            XRotationValue = RoundTransformValue(rotation.x);
            YRotationValue = RoundTransformValue(rotation.y);
            ZRotationValue = RoundTransformValue(rotation.z);
        }

        private void SetTranslationValues(GlmSharp.vec3 translation)
        {
            static float RoundTransformValue(float transformValue)
            {
                // Translations keep three decimal places, for example 12.3456 becomes 12.346.
                return (float)Math.Round(transformValue, 3);
            }

            XTranslateValue = RoundTransformValue(translation.x);
            YTranslateValue = RoundTransformValue(translation.y);
            ZTranslateValue = RoundTransformValue(translation.z);
        }

        private void SetScaleValue(float scale)
        {
            // Converts a factor to a percentage with one decimal place; for example 0.01234
            // becomes 1.234 and then 1.2. A factor below about 0.01 gives less than 1, and the
            // setter throws.
            ScaleValue = MathF.Round(scale * 100, 1);
        }

        private void SetRotationProperty(
            ref float propertyVariable,
            float value,
            [CallerMemberName] string propertyName = "")
        {
            // The bounds are inclusive, so -360 and 360 are both accepted.
            if (value is < -FullCircleDegrees or > FullCircleDegrees)
            {
                throw new ArgumentOutOfRangeException(propertyName);
            }

            // The caller's member name, such as XRotationValue, names both the exception and the
            // change notification.
            SetProperty(ref propertyVariable, value, propertyName);
        }

        public GlmSharp.mat4 ComposeTransformationMatrix(
            GlmSharp.vec3 translation,
            GlmSharp.vec3 rotation,
            GlmSharp.vec3 scale)
        {
            using var scope = _instance.BeginApiScope();
            if (!scope.TryGetInteractionApi(out var interactionApi))
            {
                throw new EltadorNotStartedException();
            }
            var result = interactionApi.ComposeTransformationMatrix(translation, rotation, scale, out var transformationMatrix);
            if (result != EltadorResult.Success)
            {
                throw new EltadorRendererException(result, "Failed to compose matrix");
            }

            return transformationMatrix;
        }

        public void UpdateTransformation(GlmSharp.mat4 transformation)
        {
            using var scope = _instance.BeginApiScope();

            // Unlike ComposeTransformationMatrix, this does nothing when the interaction API is
            // unavailable.
            if (scope.TryGetInteractionApi(out var interactionApi))
            {
                interactionApi.DecomposeTransformationMatrix(transformation, out var position, out var rotation, out var scale);

                SetTranslationValues(position);
                SetRotationValues(rotation);
                // Only the x component of scale is shown, so one uniform scale value stands for
                // all three axes.
                SetScaleValue(scale.x);
            }
        }
    }
}
