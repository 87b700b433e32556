/*
 * Keeps a client-side registry of group wrappers, keyed by group ID. Each wrapper holds the
 * ClientGroup it was built from, its entity list, its forbidden-usage rules and other per-group
 * lists. Groups enter through Add or ProduceVirtual and leave through Remove or ClearVirtual, and
 * Cleanup drops the whole registry. The first read of Entities on a non-virtual group sends one
 * detail request to the server; the list stays empty until it is assigned through the setter.
 * EntitiesObsolete re-arms that request and EntitiesUpToDate suppresses it. The query methods
 * filter that list into characters, items, food, fuel and resources, and derive counts, weights,
 * carry limits and danger checks from them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Thea2
{
	namespace Common
	{
		public class ClientGroupData 
		{
			/// <summary>
			/// ProduceVirtual expects the virtual group to come back with this ID, and ClearVirtual
			/// removes the entry stored under this key.
			/// </summary>
			const int VIRTUAL_CLIENT_GROUP_ID = 2147483646;
			/// <summary>
			/// Threshold on the 0–1 physical, mental and spirit fractions. The danger checks use
			/// &lt;=, so a value of exactly 0.3 counts as in danger.
			/// </summary>
			const float DANGER = 0.3f;

			/// <summary>
			/// Shared by every instance and created lazily by the static accessors. After Cleanup
			/// it is null again until the next Add or lookup.
			/// </summary>
			static Dictionary<int, ClientGroupData> clientGroupData;
			public ClientGroup group;
			public NetForbiddenUsages forbidden;
			public List<GroupTask> tasks;
			public List<string> model;
			public bool virtualGroup;

			List<ClientEntity> entities;
			/// <summary>
			/// Set once a detail request has gone out, or once a caller marks the list as current.
			/// It stops each getter read from sending another request.
			/// </summary>
			bool entitiesRequested;

			public List<ClientEntity> Entities
			{
				get
				{
					// Virtual groups never send a request; their list only changes through the
					// setter.
					if ( !entitiesRequested && !virtualGroup ) 
					{
						entitiesRequested = true;
						// The request is sent before returning, so the first read returns the
						// current list, which is empty if nothing has been assigned yet.
						PhotonManager.SendToServer( new NOCSRequestGroupDetails() 
							{ 
								addEntityInfo = true, 
								group = GetID() 
							} );
					}

					// The getter therefore never returns null, even before any data arrives.
					if ( entities == null ) 
					{
						entities = new List<ClientEntity>();
					}

					return entities;
				}
				set { entities = value; }
			}

			public ClientGroupData()
			{
			}

			public static void Cleanup()
			{
				clientGroupData = null;
			}

			/// <summary>
			/// For groups the local player does not own, drops the list so the next read starts
			/// from an empty one. The player's own groups keep their old list until it is replaced.
			/// In both cases the next Entities read sends a fresh request.
			/// </summary>
			public void EntitiesObsolete()
			{
				if ( GetOwnerID() != Thea2.General.RootNetworkManager.GetMyPlayerID() )
				{
					entities = null;
				}
				entitiesRequested = false;
			}

			public void EntitiesUpToDate()
			{
				entitiesRequested = true;
			}

			/// <summary>
			/// Only logs when the group is missing and still returns null, so GetID, GetOwnerID and
			/// GetPos would then throw a NullReferenceException.
			/// </summary>
			public ClientGroup Get()
			{
				if ( group == null )
				{
					Debug.LogError( "[ERROR]client group at this stage is still not provided and requested!" );
				}
				return group; 
			}

			public int GetID() { return Get().GroupID; }
			public int GetOwnerID() { return Get().OwnerID; }
			public PrinoVio.Vector3i GetPos() { return Get().Position; }

			/// <summary>
			/// A second Add with an already registered ID is ignored, so the existing wrapper keeps
			/// its earlier ClientGroup reference.
			/// </summary>
			public static void Add( ClientGroup cg )
			{
				if ( clientGroupData == null )
					clientGroupData = new Dictionary<int, ClientGroupData>(); 
				
				if ( !clientGroupData.ContainsKey( cg.GroupID ) )
				{
					ClientGroupData data = new ClientGroupData();
					data.group = cg;
					clientGroupData[cg.GroupID] = data;
				}
			}
			
			public static void Remove( ClientGroup cg )
			{
				if ( cg == null )
					return;
				
				Remove( cg.GroupID );
			}
			
			/// <summary>
			/// Unknown IDs and virtual entries are left untouched. For a real entry, the group's
			/// Destroy runs before the entry is removed.
			/// </summary>
			public static void Remove( int id )
			{
				if ( clientGroupData == null )
					clientGroupData = new Dictionary<int, ClientGroupData>(); 
				
				if ( clientGroupData.ContainsKey( id ) && !clientGroupData[id].virtualGroup )
				{
					clientGroupData[id].Get().Destroy();
					clientGroupData.Remove( id );
				}
			}
			
			/// <summary>
			/// Returns null for an unregistered ID rather than creating an entry.
			/// </summary>
			public static ClientGroupData GetFor( int id )
			{
				if ( clientGroupData == null )
					clientGroupData = new Dictionary<int, ClientGroupData>(); 
				
				if ( !clientGroupData.ContainsKey( id ) )
				{
					return null;
				}
				
				return clientGroupData[id];
			}
			
			public static Dictionary<int, ClientGroupData> GetAll()
			{
				if ( clientGroupData == null )
					clientGroupData = new Dictionary<int, ClientGroupData>(); 
				
				return clientGroupData;
			}
			
			/// <summary>
			/// Linear scan that returns the first match in dictionary enumeration order, or null.
			/// </summary>
			public static ClientGroupData FindByFormation( Thea2.Client.Formation f )
			{
				foreach( KeyValuePair<int, ClientGroupData> data in GetAll() )
				{
					if ( data.Value.Get().formation == f )
						return data.Value;
				}
				
				return null;
			}
			
			public static List<ClientGroupData> FindByLocation( PrinoVio.Vector3i pos )
			{
				List<ClientGroupData> result = new List<ClientGroupData>();
				foreach( KeyValuePair<int, ClientGroupData> data in GetAll() )
				{
					if ( data.Value.Get().Position == pos )
					{
						result.Add( data.Value );
					}
				}
				
				return result;
			}
			
			public static List<int> GetAllIndexes()
			{
				List<int> result = new List<int>( GetAll().Keys );
				return result;
			}
			
			/// <summary>
			/// Filters by owner first, then drops virtual groups unless includeVirtual is set.
			/// IsValid runs only when includeInvalid is false, and reading Entities inside it may
			/// send server requests.
			/// </summary>
			public static List<ClientGroupData> GetPlayerGroups( int ownerID, bool includeVirtual = false, bool includeInvalid = true )
			{
				List<ClientGroupData> result = new List<ClientGroupData>();
				foreach( KeyValuePair<int, ClientGroupData> data in GetAll() )
				{
					if ( data.Value.Get().OwnerID == ownerID )
					{
						if ( !data.Value.virtualGroup || includeVirtual )
						{
							if ( includeInvalid || IsValid( data.Value ) )
							{
								result.Add( data.Value );
							}
						}
					}
				}
				
				return result;
			}
			
			/// <summary>
			/// Unlike the default GetPlayerGroups, this can return a virtual group if one has the
			/// matching owner.
			/// </summary>
			public static ClientGroupData FindAnyPlayerGroup( int ownerID )
			{
				foreach( KeyValuePair<int, ClientGroupData> data in GetAll() )
				{
					if ( data.Value.Get().OwnerID == ownerID )
					{
						return data.Value;
					}
				}
				
				return null;
			}

			/// <summary>
			/// Requires a registered ID and a non-empty entity list, and then either a settlement
			/// or at least one character. For example, a settlement holding only items is valid,
			/// while a non-settlement group holding only items is not.
			/// </summary>
			public static bool IsValid( ClientGroupData cg )
			{
				if ( !clientGroupData.ContainsKey( cg.GetID() ) || cg.Entities == null || cg.Entities.Count <= 0 )
					return false;
				
				if ( cg.Get().Settlement || cg.GetCharacterCount() > 0 )
					return true;
				
				return false;
			}
			
			/// <summary>
			/// Overwrites any entry already stored under the returned ID. On an ID mismatch it
			/// logs, but still registers the group under the ID it actually got.
			/// </summary>
			public static ClientGroupData ProduceVirtual( PrinoVio.Vector3i pos )
			{
				ClientGroupData cgd = new ClientGroupData();
				cgd.group = ClientManager.Get().ProduceVirtualClientGroup( pos );
				cgd.virtualGroup = true;
				
				if ( cgd.group.GroupID != VIRTUAL_CLIENT_GROUP_ID )
				{
					Debug.LogError( "[ERROR]Virtual aID mismatch: " + cgd.group.GroupID + " : " + VIRTUAL_CLIENT_GROUP_ID );
				}
				
				GetAll()[cgd.group.GroupID] = cgd;
				
				return cgd;
			}
			
			/// <summary>
			/// Only the fixed virtual ID is removed, and the ClientManager is told to clear its
			/// virtual group only when that entry existed.
			/// </summary>
			public static void ClearVirtual()
			{
				if ( GetAll().ContainsKey( VIRTUAL_CLIENT_GROUP_ID ) )
				{
					GetAll().Remove( VIRTUAL_CLIENT_GROUP_ID );
					ClientManager.Get().ClearVirtualClientGroup();
				}
			}

			public List<ClientEntity> GetCharacters()
			{ 
				if ( Entities == null )
					return new List<ClientEntity>();

				return Entities.FindAll( delegate( ClientEntity o ) 
					{ 
						return ( o is ClientEntityCharacter );
					} );
			}

			public List<ClientEntity> GetItems()
			{ 
				if ( Entities == null )
					return new List<ClientEntity>();
				
				return Entities.FindAll( delegate( ClientEntity o ) 
				{ 
					return ( o is ClientEntityItem );
				} );
			}

			/// <summary>
			/// Narrows the item list further to entries whose IsResource returns true.
			/// </summary>
			public List<ClientEntity> GetResources() 
			{
				List<ClientEntity> result = GetItems();
				if ( result == null )
					return new List<ClientEntity>();
				
				return result.FindAll( delegate( ClientEntity o ) 
				{ 
					return o.IsResource();
				} );
			}

			/// <summary>
			/// Selects items with a positive FOOD attribute. GetFoodCount instead uses IsFood and
			/// counts entries.
			/// </summary>
			public List<ClientEntity> GetFood()
			{
				if ( Entities == null )
					return new List<ClientEntity>();
				
				DBDef.Tag Food = DBDef.TAG.FOOD;
				return Entities.FindAll( delegate( ClientEntity o ) 
				{ 
					return ( ( o is ClientEntityItem ) && o.GetAttribute( Food ) > FInt.ZERO );
				} );
			}
			
			public List<ClientEntity> GetFuel()
			{
				if ( Entities == null )
					return new List<ClientEntity>();
				
				DBDef.Tag Fuel = DBDef.TAG.FUEL;
				return Entities.FindAll( delegate( ClientEntity o ) 
				{ 
					return ( ( o is ClientEntityItem ) && o.GetAttribute( Fuel ) > FInt.ZERO );
				} ); 
			}
			
			/// <summary>
			/// Each resource stack becomes one CountedResource with its stack count and resource
			/// name. The casts rely on GetResources returning only items.
			/// </summary>
			public List<DBDef.CountedResource> GetResourcesAsCounted()
			{
				List<ClientEntity> resources = GetResources();
				if ( resources == null )
					return new List<DBDef.CountedResource>();
				
				List<DBDef.CountedResource> result = new List<DBDef.CountedResource>();
				foreach( ClientEntity it in resources )
				{
					DBDef.CountedResource entry = new DBDef.CountedResource();
					entry.resourceCount = ( it as ClientEntityItem ).Count;
					entry.resourceName = ( it as ClientEntityItem ).GetResource();
					result.Add( entry );
				}
				
				return result;
			}

			public bool HaveAnyCharacter()
			{
				if ( Entities == null )
					return false;
				
				return ( Entities.Find( delegate( ClientEntity o ) { return o is ClientEntityCharacter; } ) != null );
			}
			
			public int GetCharacterCount()
			{
				List<ClientEntity> results = GetCharacters();
				if ( results == null )
					return (0);
				return results.Count;
			}
			
			public int GetFuelCount()
			{
				if ( Entities == null )
					return (0);
				
				return Entities.FindAll( delegate( ClientEntity o ) 
				                        { 
					return ( o.IsFuel() );
				} ).Count;
			}
			
			public int GetFoodCount()
			{
				if ( Entities == null )
					return (0);
				
				return Entities.FindAll( delegate( ClientEntity o ) 
				                        { 
					return ( o.IsFood() );
				} ).Count;
			}
			
			public ClientEntity GetEntity( int id )
			{
				if ( Entities == null )
					return null;
				
				return Entities.Find( delegate( ClientEntity o ) { return o.Id == id; } );
			}
			
			public List<ClientEntity> GetEntitiesByDescritptionInfo( DBDef.DescriptionInfo di )
			{
				if ( di == null )
				{
					Debug.LogError( "[ERROR]DI null!" );
					return new List<ClientEntity>();
				}
				
				if ( Entities == null )
					return new List<ClientEntity>();
				
				long id = DBDef.DescriptionInfoUtils.GetInfoID( di );
				return Entities.FindAll( 
				                        delegate( ClientEntity o ) 
				                       { 
					return ( o.DescriptionInfoID == id );
				} 
				);
			}
			
			/// <summary>
			/// Characters add one each, and items add their stack Count. For example, two matching
			/// characters and a stack of 5 give 7.
			/// </summary>
			public int GetCountByDescritptionInfo( DBDef.DescriptionInfo di )
			{
				if ( di == null )
				{
					Debug.LogError( "[ERROR]DI null!" );
					return 0;
				}
				
				if ( Entities == null )
					return 0;
				
				long id = DBDef.DescriptionInfoUtils.GetInfoID( di );
				IEnumerable<ClientEntity> list = Entities.Where( o => o.DescriptionInfoID == id );
				int result = 0;
				foreach( ClientEntity it in list )
				{
					if ( it is ClientEntityCharacter )
						result++;
					else if ( it is ClientEntityItem )
					{
						result += ( it as ClientEntityItem ).Count;
					}
				}
				
				return result;
			}

			/// <summary>
			/// Sums weight times stack count over items only. For example, a stack of 3 at weight 2
			/// plus a stack of 1 at weight 4 gives 10.
			/// </summary>
			public FInt TotalWeight()
			{
				FInt result = FInt.ZERO;
				List<ClientEntity> items = GetItems();
				if ( items != null )
				{
					foreach( ClientEntity it in items )
					{
						ClientEntityItem item = it as ClientEntityItem;
						result += ( item.Weight * item.Count );
					}
				}
				
				return result;
			}
			
			/// <summary>
			/// At sea the group's SeaMaxCarry is returned and the characters are not consulted. On
			/// land it is the sum of each character's GROUP_CARRY_LIMIT attribute.
			/// </summary>
			public FInt TotalCarryLimit()
			{
				if ( !PrinoVio.World.IsLand( GetPos() ) )
					return Get().SeaMaxCarry;
				
				DBDef.Tag target = DBDef.TAG.GROUP_CARRY_LIMIT;
				FInt result = FInt.ZERO;
				List<ClientEntity> items = GetCharacters();
				if ( items != null )
				{
					foreach( ClientEntity it in items )
					{
						ClientEntityCharacter item = it as ClientEntityCharacter;
						result += item.GetAttribute( target );
					}
				}
				
				return result;
			}
			
			/// <summary>
			/// Compares each character's own weight against its own limit; one overweight character
			/// is enough to return true.
			/// </summary>
			public bool CharactersOverweight()
			{
				List<ClientEntity> cs = GetCharacters();
				if ( cs != null )
				{
					foreach( ClientEntity c in cs )
					{
						ClientEntityCharacter ch = c as ClientEntityCharacter;
						if ( ch.TotalWeight( this ) > ch.TotalCarryLimit() )
							return true;
					}
				}
				
				return false;
			}
			
			/// <summary>
			/// An empty group returns false. The same pattern is used for sanity and spirit below.
			/// </summary>
			public bool CharactersHealthInDanger()
			{
				List<ClientEntity> cs = GetCharacters();
				foreach( ClientEntity c in cs )
				{
					ClientEntityCharacter ch = c as ClientEntityCharacter;
					if ( ch.GetPHYSICAL_01() <= DANGER )
						return true;
				}
				
				return false;
			}
			
			public bool CharactersSanityInDanger()
			{
				List<ClientEntity> cs = GetCharacters();
				foreach( ClientEntity c in cs )
				{
					ClientEntityCharacter ch = c as ClientEntityCharacter;
					if ( ch.GetMENTAL_01() <= DANGER )
						return true;
				}
				
				return false;
			}
			
			public bool CharactersSpiritInDanger()
			{
				List<ClientEntity> cs = GetCharacters();
				foreach( ClientEntity c in cs )
				{
					ClientEntityCharacter ch = c as ClientEntityCharacter;
					if ( ch.GetSPIRIT_01() <= DANGER )
						return true;
				}
				
				return false;
			}

			/// <summary>
			/// In winter, or when the UI_SEASONS setting is 1, at least one unit from
			/// ValidFuelCount is required. That count is halved in winter when the setting is
			/// non-zero, so a single fuel unit then counts as 0 and this returns false. Otherwise
			/// any fuel item is enough, provided it is allowed by the forbidden rules when those
			/// rules are set.
			/// </summary>
			public bool ValidFuelCountForSeason()
			{
				if ( Entities == null )
					return false;
				
				DBDef.Tag season = GameplayUtils.CalculateSeasonClient();
				if ( season == DBDef.TAG.WINTER || NOGameDifficultySettings.GetInt( "UI_SEASONS" ) == 1 )
				{
					return ( ValidFuelCount() >= 1 );
				}
				
				DBDef.Tag Fuel = DBDef.TAG.FUEL;
				if ( forbidden != null )
				{
					return ( Entities.Find( delegate( ClientEntity o ) 
					                       { 
						return ( ( o is ClientEntityItem ) 
						        && o.GetAttribute( Fuel ) > FInt.ZERO 
						        && forbidden.IsAllowedFuel( o ) ); 
					} ) != null );
				}
				
				return ( Entities.Find( delegate( ClientEntity o ) 
				                       { 
					return ( ( o is ClientEntityItem ) 
					        && o.GetAttribute( Fuel ) > FInt.ZERO ); 
				} ) != null );
			}

			/// <summary>
			/// Reads the private field rather than Entities, so it sends no request and returns 0
			/// until a list exists. It sums GetCount over allowed fuel items. In winter with
			/// UI_SEASONS non-zero, integer division halves the total, so 5 becomes 2.
			/// </summary>
			public int ValidFuelCount()
			{
				if ( entities == null )
					return (0);
				
				List<ClientEntity> items = GetFuel();
				if ( forbidden != null )
				{
					items = items.FindAll( delegate( ClientEntity o ) 
					                      { 
						return ( forbidden.IsAllowedFuel( o ) ); } );
				}
				
				int result = (0);
				foreach ( ClientEntity it in items )
				{
					result += it.GetCount();
				}
				
				DBDef.Tag season = GameplayUtils.CalculateSeasonClient();
				if ( season == DBDef.TAG.WINTER && NOGameDifficultySettings.GetInt( "UI_SEASONS" ) != (0) )
				{
					result = result / 2;
				}
				
				return result;
			}
			
			/// <summary>
			/// Same as ValidFuelCount, but with food rules and no seasonal halving.
			/// </summary>
			public int ValidFoodCount()
			{
				if ( entities == null )
					return (0);
				
				List<ClientEntity> items = GetFood();
				if ( forbidden != null )
				{
					items = items.FindAll( delegate( ClientEntity o ) 
					                      { 
						return ( forbidden.IsAllowedFood( o ) ); } );
				}
				
				int result = (0);
				foreach ( ClientEntity it in items )
				{
					result += it.GetCount();
				}
				
				return result;
			}

			/// <summary>
			/// Counts allowed food entries, not units, so two stacks of 10 give 2.
			/// </summary>
			public int MoralePerTurn()
			{
				if ( entities == null )
					return (0);
				
				List<ClientEntity> items = GetFood();
				if ( forbidden != null )
				{
					items = items.FindAll( delegate( ClientEntity o ) 
					                      { 
						return ( forbidden.IsAllowedFood( o ) );
					} );
				}

				return items.Count;
			}
		} // public class ClientGroupData 
	} // namespace Common 
} // namespace Thea2
