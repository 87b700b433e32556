/*
 * Keeps the on-map models of one client group arranged around the group's hex. Slots live in
 * parallel lists of actor source, scale and stored position, and CharacterActor objects are built
 * from them only by InitializeModelsIfNeeded when the formation is shown. UpdateCharacters
 * rebuilds the slots when the network list changes, and InitializeModelPositions places each slot
 * at the hex centre plus GetFormationOffset. Move animates the actors along offset paths while a
 * coroutine tracks when they all stop.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Thea2.Common;
using PrinoVio;
using System;

namespace Thea2.Client
{
	public class Formation : MonoBehaviour
	{
		#region Variables
		public ClientGroup owner;
		public float formationSpeed = 0.5f;
		List<CharacterActor> characters = new List<CharacterActor>();
		// stores temporary transforms until models are initialized
		public List<string> actorSources = new List<string> ();
		public List<float> actorScales = new List<float> ();
		/// <summary>
		/// Each slot starts at Vector3.zero until InitializeModelPositions sets it.
		/// </summary>
		public List<Vector3> storagePosition = new List<Vector3>();

		/// <summary>
		/// Facing used to rotate slot offsets in InitializeModelPositions; Move uses each path
		/// segment's direction instead.
		/// </summary>
		public Vector3 direction = Vector3.back;
		public float formationLazines = 0.3f;

		public bool isVisible = true;
		public int standingActors = 0;
		public bool formationMovementStarted = false;

		private Coroutine isAnimating = null;

		/// <summary>
		/// Last network list, which UpdateCharacters compares against to decide whether to rebuild.
		/// </summary>
		private NetList actorSource;
		#endregion

		#region Initializing
		public static Formation CreateFormation(string name, Vector3i position, ClientGroup owner)
		{
			GameObject formation = new GameObject(name);
			formation.transform.SetParent(World.GetInstance().actorsRoot);
			formation.transform.localPosition = Vector3.zero;

			Formation formationComponent = formation.AddComponent<Formation>();
			formationComponent.owner = owner;
			return formationComponent;
		}
		#endregion

		#region Show / Hide 
		// show or hide model
		public void SetVisibility(bool b)
		{
			if (b) {
				InitializeModelsIfNeeded ();
			}

			if (b)
			{
				// A visible formation that is mid-move skips this check; otherwise a single slot
				// off the owner's hex forces every slot back into place.
				if (!isVisible || !IsAnimating())
				{
					bool resetPositionsIsNeeded = false;
					foreach (Vector3 pos in storagePosition) {
						if (owner.Position != HexCoordinates.GetHexCoordAt(pos)) {
							resetPositionsIsNeeded = true;
						}
					}

					if (resetPositionsIsNeeded) {
						Debug.LogWarning ("Reset positions for " + owner.Name + " to be at " + owner.Position);
						InitializeModelPositions (true);
					}
				}
			}

			if (isVisible != b)
			{
				isVisible = b;

				if (characters != null)
				{
					foreach (CharacterActor c in characters) {
						c.UpdateVisibility();
					}
				}
			}
		}
		#endregion

		#region Add actors
		public void AddCharacter(string actorSource, float actorScale)
		{
			actorSources.Add (actorSource);
			actorScales.Add (actorScale);
			storagePosition.Add (Vector3.zero);
		}

		/// <summary>
		/// Null or empty input adds no slots, but the list is still stored for later comparison.
		/// </summary>
		public void AddCharacters(NetList actorSource)
		{
			this.actorSource = actorSource;

			if (NetType.IsNullOrEmpty (actorSource)) {
				return;
			}

			foreach (NetString val in actorSource.value) {
				AddCharacter (val.value, 0.3f);
			}
		}

		/// <summary>
		/// Example: old [a,b] and new [a,c] differ at index 1, so the actors are destroyed, the
		/// slots are re-added and positions are forced. A list equal element by element keeps the
		/// existing actors, and null or empty input clears everything.
		/// </summary>
		public void UpdateCharacters(NetList actorSource)
		{
			if (NetType.IsNullOrEmpty (actorSource)) {
				if (characters != null) {
					foreach (CharacterActor c in characters) {
						c.DestroyObject ();
					}
					characters.Clear ();
				}
				storagePosition.Clear ();
				actorSources.Clear ();
				actorScales.Clear ();

				this.actorSource = actorSource;
				return;
			}

			bool dirty = false;

			if (NetType.IsNullOrEmpty (this.actorSource)) {
				dirty = true;
			} else if (actorSource.value.Count != this.actorSource.value.Count) {
				dirty = true;
			} else {
				for (int i = 0; i < actorSource.value.Count; ++i) {
					if (!actorSource.value[i].ValueEqual(this.actorSource.value[i])) {
						dirty = true;
						break;
					}
				}
			}

			if (dirty) {
				ClearCharacters ();

				foreach (NetString val in actorSource.value) {
					AddCharacter (val.value, 0.3f);
				}

				// Only storagePosition is filled here, because characters is empty after
				// ClearCharacters; the models appear on the next InitializeModelsIfNeeded.
				InitializeModelPositions (true);
			}

			this.actorSource = actorSource;
		}

		#endregion

		#region Initialize models
		// set formation to a new position
		public void InitializeModelPositions(bool force = true)
		{
			// With force false, slots already on the owner's hex keep their position. Actors are
			// moved only when their count matches the slot count.
			Vector3 pos = HexCoordinates.HexToWorld3D (owner.Position);

			for (int i = 0; i < actorSources.Count; ++i) {
				var formationOffset = GetFormationOffset (i, direction);

				if (!force && HexCoordinates.GetHexCoordAt (storagePosition [i]) == owner.Position)
					continue;
				storagePosition [i] = pos + formationOffset;
			}

			if (characters == null)
			{
				return;
			}

			if (characters.Count != storagePosition.Count)
			{
				return;
			}

			for (int i = 0; i < characters.Count; ++i) {
				characters [i].SetWorldPosition(storagePosition [i]);
			}
		}

		/// <summary>
		/// Does nothing once actors exist; each new actor's name gets the suffix 0, 1, 2... from
		/// the running count.
		/// </summary>
		public void InitializeModelsIfNeeded()
		{
			if (characters.Count == 0)
			{
				for (int i = 0; i < actorSources.Count; ++i) {
					CharacterActor a = CharacterActor.CreateCharacter(actorSources[i], actorScales[i]);

					a.transform.parent = this.transform;
					a.SetWorldPosition (storagePosition [i]);

					a.name += characters.Count.ToString();

					characters.Add(a);
					a.parent = this;
				}
			}
		}

		/// <summary>
		/// Leaves actorSource as it is, so a later UpdateCharacters with an equal list does not
		/// rebuild.
		/// </summary>
		public void ClearCharacters()
		{
			storagePosition.Clear ();
			actorSources.Clear ();
			actorScales.Clear ();

			foreach (CharacterActor c in characters) {
				c.DestroyObject ();
			}
			characters.Clear ();
		}

		public void Cleanup()
		{
			ClearCharacters ();
			standingActors = 0;
		}

		#endregion

		public List<CharacterActor> GetCharacterActors()
		{
			return characters;
		}

		// get formation offset for given index, origin at (0,0,0), positive will return woldCoordinates.right normalized, negative will return woldCoordinates.left normalized
		public Vector3 GetFormationOffset(int index, Vector3 dir)
		{
			Vector3 rightDirection = Vector3.right * 0.3f;
			Vector3 leftDirection = new Vector3(-rightDirection.x, 0, rightDirection.z);
			Vector3 backDirection = Vector3.back * 0.3f;

			// we want to be able to accept at least 5 characters
			int ringCount = 5;

			// Every five indexes start a new ring one step further back. Before rotation: 0 →
			// (0,0,0), 1 → (0.3,0,-0.3), 2 → (-0.3,0,-0.3), 3 → (0.6,0,-0.6), 4 → (-0.6,0,-0.6), 5
			// → (0,0,-0.3).
			int outerRing  = index / ringCount;

			index = index - outerRing * ringCount;

			// oscilate between left and right
			int oscilateDirection = index % 2; 
			// every ringCount increment layer up the 'pyramid'
			int pyramidLevel = (index / 2);
			pyramidLevel += oscilateDirection;

			Vector3 current = pyramidLevel * (oscilateDirection > 0 ? rightDirection : leftDirection);

			// place a ring centered
			current += outerRing * backDirection;
			current += pyramidLevel * backDirection;

			// The shape is built facing +z and rotated so that +z points along dir; the default
			// Vector3.back turns it 180 degrees.
			Quaternion rot = Quaternion.FromToRotation (Vector3.forward, dir);

			return rot * current;
		}
			

		#region Animations
		public void Move(List<Vector3i> positions)
		{
			formationMovementStarted = true;

			// Visibility is set here only when OwnerID is not positive; the formation is shown if
			// any hex on the path is visible in the field of view.
			bool isAdventure = owner.OwnerID > 0;

			if (!isAdventure)
			{
				int index = positions.FindIndex(o => FOVShaderParams.GetInstance().IsVisible(o));
				SetVisibility(index > -1);
			}

			MHEventSystem.TriggerEvent (EventNames.FormationMoving, this);

			List<Vector3> basePath = new List<Vector3>(positions.Count);

			positions.ForEach (o => basePath.Add (HexCoordinates.HexToWorld3D (o)));

			if (characters.Count > 0) 
			{
				for (int i = 0; i < characters.Count; ++i) {
					List<Vector3> formationPath = new List<Vector3>(basePath.Count);

					// Offsets follow the next segment's direction, and the last point follows the
					// incoming one, so the formation turns with the path.
					for (int j = 0; j < basePath.Count; ++j) {
						Vector3 movementDirection;
						if (j == basePath.Count - 1) {
							movementDirection = basePath [j] - basePath[j - 1];
						} else {
							movementDirection = basePath [j + 1] - basePath[j];
						}

						formationPath.Add (basePath [j] + GetFormationOffset (i, movementDirection));
					}
						
					List<Vector3> path;
					path = Bezier.InterpolateWithBezier(formationPath, 7);
					characters [i].AnimateViaPath (path, 0.4f);
				}
			} else {
				InitializeModelPositions ();
			}

			isAnimating = StartCoroutine (IsAnimatingCoroutine ());
		}

		/// <summary>
		/// Refreshes the owner's visibility every frame while any actor animates. Afterwards it
		/// clears the handle so IsAnimating turns false, resets formationMovementStarted, fires
		/// FormationStopMoving and makes one final visibility call.
		/// </summary>
		private IEnumerator IsAnimatingCoroutine()
		{
			while (characters != null && characters.Find(o => o.IsAnimating()) != null)
			{
				owner.UpdateVisibility(true, true);

				yield return null;
			}

			isAnimating = null;
			owner.UpdateVisibility(true, true);
			formationMovementStarted = false;
			MHEventSystem.TriggerEvent (EventNames.FormationStopMoving, this);

			owner.UpdateVisibility(true, false);
		}

		public bool IsAnimating()
		{
			return isAnimating != null;
		}
		#endregion
	}
}
