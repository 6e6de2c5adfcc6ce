using System;
using System.Threading.Tasks;

using Eltador.RendererApi;

using GlmSharp;

using CameraParams = Eltador.RendererApi.EltadorAPI.CameraParams;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Adapter class that helps with handling the camera properties of a
/// <see cref="CollaborationIssue"/> class.
/// </summary>
/// <remarks>
/// More specifically, can be used to move the renderer camera to the values stored in the
/// camera properties of a <see cref="CollaborationIssue"/>.
/// </remarks>
public class CollaborationIssueCameraAdapter
{
	/// <summary>
	/// Shared by MoveCameraTo and ResetCamera so both transitions lock to the world and move along
	/// all three axes.
	/// </summary>
	private const CameraTransitionFlags MoveCameraTransitionFlags =
		CameraTransitionFlags.LockToWorld |
		CameraTransitionFlags.MovementX |
		CameraTransitionFlags.MovementY |
		CameraTransitionFlags.MovementZ;

	private readonly IEltadorInstance _instance;

	/// <summary>
	/// Creates a new instance of the <see cref="CollaborationIssueCameraAdapter"/> class.
	/// </summary>
	/// <param name="instance">The renderer instance that is used to set the camera.</param>
	public CollaborationIssueCameraAdapter(IEltadorInstance instance)
	{
		_instance = instance;
	}

	/// <summary>Sets the camera properties of the specified issue to the current renderer camera.</summary>
	public void SetCameraToCurrentEltadorCamera(IViewport viewport)
	{
		CameraParams cameraParams = default;
		using var apiScope = _instance.BeginApiScope();
		if (apiScope.TryGetCameraApi(out var cameraApi)
			&& cameraApi.GetCamera(ref cameraParams) == EltadorResult.OK)
		{
			// The viewport stays unchanged when the camera API is unavailable or GetCamera does
			// not return OK.
			viewport.CameraPosition = cameraParams.Position;
			viewport.CameraOrientation = cameraParams.Orientation;
		}
	}

	/// <summary>Moves the renderer camera to the properties specified in the issue object.</summary>
	/// <param name="viewport">The issue that contains the position values.</param>
	public Task<bool> MoveCameraToAsync(IViewport viewport)
	{
		// Runs on a thread-pool thread because MoveCameraTo blocks until the frames have rendered.
		return Task.Run(() => MoveCameraTo(viewport));
	}

	/// <summary>Moves the renderer camera to the properties specified in the issue object.</summary>
	/// <param name="viewport">The issue that contains the position values.</param>
	public bool MoveCameraTo(IViewport viewport)
	{
		using var apiScope = _instance.BeginApiScope();
		if (apiScope.TryGetCameraApi(out var cameraApi) && apiScope.TryGetWorldApi(out var worldApi))
		{
			// Both camera values must be set; a null position or orientation throws
			// InvalidOperationException from Value.
			CameraParams moveCameraParams = new()
			{
				Position = viewport.CameraPosition!.Value,
				Orientation = viewport.CameraOrientation!.Value,
			};

			// Succeeds only after the renderer reports two frames rendered, so a caller sees true
			// once the new view has been drawn.
			return (cameraApi.SetCamera(ref moveCameraParams, MoveCameraTransitionFlags) == EltadorResult.OK)
				&& (worldApi.WaitForNumFramesRendered(2) == EltadorResult.OK);
		}

		return false;
	}

	/// <summary>
	/// Resets the camera by keeping the position and viewing direction the same but removing any roll.
	/// </summary>
	public bool ResetCamera()
	{
		CameraParams cameraParams = default;
		using var apiScope = _instance.BeginApiScope();
		if (apiScope.TryGetCameraApi(out var cameraApi) && cameraApi.GetCamera(ref cameraParams) == EltadorResult.OK)
		{
			// Get the direction which we're currently looking at.
			var currentLookAtDirection = -new vec3(cameraParams.Orientation * vec3.UnitZ);
			// Normalized so the atan2 and square-root terms below read as a unit direction.
			currentLookAtDirection = currentLookAtDirection.Normalized;

			// Calculate the corresponding Euler angles from the current look at direction.
			// Important: We only need Yaw and Pitch, since resetting to no Roll is the whole point of this method.
			var yaw = Math.Atan2(-currentLookAtDirection.x, -currentLookAtDirection.z);
			// Pitch is the elevation above the XZ plane; for example (0, 1, 1) normalized gives
			// atan2(0.707, 0.707) = π/4.
			var pitch = Math.Atan2(currentLookAtDirection.y, Math.Sqrt(currentLookAtDirection.x * currentLookAtDirection.x + currentLookAtDirection.z * currentLookAtDirection.z));

			// Convert the yaw, pitch and roll values to a quaternion
			var resetIssueCamera = new CameraParams
			{
				Position = cameraParams.Position,
				Orientation = (quat)Calculator.FromEulerAngles(yaw, pitch, 0)
			};

			return cameraApi.SetCamera(ref resetIssueCamera, MoveCameraTransitionFlags) == EltadorResult.OK;
		}

		return false;
	}
}
