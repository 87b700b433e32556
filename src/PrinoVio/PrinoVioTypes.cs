/*
 * Declares shared PrinoVio contracts: an untyped event handler signature, the list of event names,
 * a task interface with an untyped result, texture atlas identifiers, and a float progress
 * callback for terrain export.
 */
namespace PrinoVio
{
	public delegate void EventFunction(object sender, object e);

	/// <summary>
	/// Members take implicit values from zero in order, so inserting a name renumbers every later
	/// one.
	/// </summary>
	public enum EventNames
	{
		LoadingProgress,
		EventOutputRemove,
		EventOutputLink,
		EventOutputLinkConnect,
		LogicRemoveButton,
		ConnetedToMaster,
		ConnectedToRoom,
		ConnectionError,
		DisconnectedFromPhoton,
		SelectTargetsForSpellOnStack,
		AnotherPlayerSelectingTargetsMessage,
		CardGameCastFromFavorite,
		CardGameChangeFavorite,
		GameplayGroupDetailsUpdate,
		GameplayGroupRemovalUpdate,
		FormationMoving,
		FormationStopMoving,
		TurnSummaryUpdate,
		ClickOnCell,
		DragDropEventStart,
		DragDropEvent,
		ItemRollOver,
		ItemRollOut,
		ItemClick,
		ComponentRollOver,
		ComponentRollOut,
		UIScreenOpen,
		UIScreenClose,
		GridItemInteractiveClick,
		GridItemInteractiveEnter,
		GridItemInteractiveExit,
		KeyboardPress,
		CardGameEnd,
		ServerAdventureMessage,
		WelcomeClick
	}

	public interface ITask
	{
		/// <summary>
		/// Execute returns object, so callers must cast the result to whatever type a given task
		/// produces.
		/// </summary>
		object Execute();
	}

	public enum TextureAtlasses
	{
		Tags,
		Event,
		Character,
		CharacterIcon,
		Classes,
		Items,
		Skills,
		GodSymbol,
		Effects,
		Factions,
		AttackIcons,
		AttributesIcons,
		Terrain,
		/// <summary>
		/// MAX sits after the last atlas, so its value, thirteen, equals the number of atlases
		/// listed before it.
		/// </summary>
		MAX
	}
}

namespace PrinoVio.TerrainTypes
{
	public delegate void ExportProgress(float f);
}
