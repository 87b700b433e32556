/*
 * Static gameplay formulas shared by client and server code. They cover XP and research costs,
 * damage scaling, turn-based calendar math (day parts and seasons), carry capacity, seasonal
 * gather rates, and a challenge-strength estimate for characters and groups. Strength flows from
 * GetTopGroupStrength or GetGroupStrength into GetCharacterStrength, then GetCharacterSkillPower,
 * GetSkillPower and GetSubskillPower. The class has no per-call state; results depend only on
 * arguments and on database, difficulty and turn data read at call time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Common;
using Thea2.General;
using Thea2.Server;

namespace Thea2
{
	public static class GameplayUtils
	{
		public const float ADDITIVE_REPRESENT_1 = 3.0f;    // additive value of normal 1.0
		public const float ADDITIVE_REPRESENT_4 = 12.0f;   // additive value of normal 3.0 (normal 1 + 2, so 4-1=3)
		public const float ADDITIVE_BASE_ATT_SCALAR = 0.2f;   // base power additive scalar. So log(ESS)^2 * (1 + (level-1) * ADDITIVE_BASE_ATT_SCALAR)

		static Dictionary< int, float > damageScale;
		static Dictionary< int, float > carryValue;
		static int maxAttribute = 500;


		/// <summary>
		/// The XP table holds cumulative totals, so the cost of a level is the difference between
		/// neighbouring entries. If the table is missing or shorter than the level, the cost is
		/// 2000 plus 500 per level above 20, so level 25 costs 4500.
		/// </summary>
		static public int	XPRequiredForNextLevel( int curentLevel )
		{

			DBDef.XpCharacterLevel xpLevel	= Globals.GetInstanceFromDB<DBDef.XpCharacterLevel>((Enum)DBDef.EXP_LVL.BASE);
			if( xpLevel == null || xpLevel.xpLevel == null || xpLevel.xpLevel.Length < curentLevel  )
			{ 
				return 2000 + Mathf.Max( 500*(curentLevel-20), 0 );
			}


			int index	= Mathf.Max( 0, curentLevel-1);

			if (index == 0)
				return xpLevel.xpLevel[0];

			return xpLevel.xpLevel[index] - xpLevel.xpLevel[index-1];
		}


		/// <summary>
		/// For example, level 10 gives 7 + round(10 * 1.5) = 22, and level 14 would give 31 but is
		/// capped at 30.
		/// </summary>
		static public int	RPRequiredForAdvancement( int curentLevel )
		{
			int calcValue = 7+Mathf.RoundToInt(curentLevel * (1 + curentLevel/20.0f));
			return Mathf.Min(calcValue, 30); // cap at 30
		}

		/// <summary>
		/// Rank is 1-based; a rank of zero or less, or one past the table's end, yields zero. The
		/// table value is scaled by 3 / (2 + charCount), so a single character gets the full amount
		/// and four characters get half (100 becomes 50).
		/// </summary>
		static public FInt	GetEventXP_Research( int rank, int charCount )
		{
			DBDef.EventXp xpTable	= Globals.GetInstanceFromDB<DBDef.EventXp>((Enum)DBDef.EV_EXP.BASE);
			if( rank <= 0 || xpTable == null || xpTable.exp == null || xpTable.exp.Length < rank )
				return FInt.ZERO;

			int index	= Mathf.Max( 0, rank-1);

			float exp	= xpTable.exp[index];

			float exp2	= exp*3.0f / (2.0f + charCount);

			return new FInt(exp2);
		}

		/// <summary>
		/// Uses the same scaling as GetEventXP_Research, then doubles the result when the server's
		/// current season is winter.
		/// </summary>
		static public FInt	GetEventXP_XP( int rank, int charCount )
		{
			DBDef.EventXp xpTable	= Globals.GetInstanceFromDB<DBDef.EventXp>((Enum)DBDef.EV_EXP.BASE);
			if( rank <= 0 || xpTable == null || xpTable.exp == null || xpTable.exp.Length < rank )
				return FInt.ZERO;

			int index	= Mathf.Max( 0, rank-1);

			float exp	= xpTable.exp[index];

			float exp2	= exp*3.0f / (2.0f + charCount);

			if (CalculateSeasonServer () == (DBDef.Tag)DBDef.TAG.WINTER) {
				exp2 *= 2f;
			}

			return new FInt(exp2);
		}

		static public FInt GetDamageMultiplierFInt( FInt attribute )
		{
			return attribute;
		}

		static public float GetDamageMultiplier( FInt attribute )
		{
			return attribute.ToFloat();
		}


		/// <summary>
		/// Damage is base * multiplier, plus an additive part for additive skills, all scaled by
		/// CAScale. Base is the main attribute's value or 1. Only character cards get a multiplier:
		/// the card's matching attribute plus CAAdd, floored at zero. Other cards keep a multiplier
		/// of 0 and so deal only the additive part. Example: base 2, attribute 3, additive skill:
		/// 2*3 + DamageNormalToAdditive(2) = 6 + 6 = 12, then times CAScale.
		/// </summary>
		static public FInt GetDamageFor( NetSkill ns, NetCard nc )
		{
			FInt baseDamage;

			if( ns.MainAtt != null )
				baseDamage = ns.MainAtt.value;
			else
				baseDamage = FInt.ONE;

			// With no card there is nothing to scale against, so the raw base is returned.
			if( nc== null )
				return baseDamage;

			float atMul			= 0.0f;
			if( nc.CharacterType )
			{
				atMul = (ns.MainAtt!= null) ? GetDamageMultiplier( nc.GetAttribute( ns.MainAtt.name )) : 0.0f;
				atMul = atMul + (float)nc.CAAdd;
				atMul = Mathf.Max( 0.0f, atMul );
			}

			bool isAdditive = (ns.Flags & ((int)DBDef.ESkillFlags.IsAdditive) ) > 0;

			float multiplyiedDamage = 0;
			float additiveDamage	= 0;

			if( isAdditive )
			{
				additiveDamage	= DamageNormalToAdditive( baseDamage);
			}

			multiplyiedDamage = ((float)baseDamage) * atMul;
			multiplyiedDamage+= additiveDamage;

			return new FInt(multiplyiedDamage * nc.CAScale);
		}

		/// <summary>
		/// ProceduralFlags is read before the null check, so the subskill's interpolated attributes
		/// must exist even when no character is given. The main tag is reduced to its root for the
		/// given challenge type to pick the character attribute used as the multiplier. A missing
		/// main tag yields zero. Unlike the NetSkill overload, no CAScale or CAAdd is applied.
		/// </summary>
		static public FInt GetDamageFor(SkillInstance si, DBDef.Subskill ss, ClientEntityCharacter nc = null, DBDef.EChallengeType challenge = DBDef.EChallengeType.TypePhysical, bool includeAdditive = true)
		{
			FInt baseDamage = si.GetGeneralMainMultiplier(ss);

			InterpolatedSkillAttributes isa = si.GetCurrentSkillAttributes()[ss, true];
			int proceduralFlags = isa.GetFInt("ProceduralFlags").ToInt();

			if( nc == null )
				return baseDamage;

			DBDef.Tag mainTag = si.GetGeneralMainTag(ss);
			if (mainTag == null) {
				return FInt.ZERO;
			}

			string effectTag = TagUtils.StripCAToRoot(mainTag.dbName, challenge);

			float mul = 0;
			mul = GetDamageMultiplier (nc.GetAttribute (effectTag));

			float multiplyiedDamage = 0;
			float additiveDamage	= 0;

			if(includeAdditive &&  ((proceduralFlags & ((int)DBDef.ESkillFlags.IsAdditive) )  > 0))
			{
				additiveDamage	= DamageNormalToAdditive( baseDamage);
			}

			multiplyiedDamage = baseDamage.ToFloat() * mul;
			multiplyiedDamage+= additiveDamage;


			return new FInt(multiplyiedDamage);
		}

		/// <summary>
		/// Maps a normal damage value onto the additive scale piecewise linearly: 0 to 0, 1 to 3, 4
		/// to 12. Negative input gives 0. Mathf.Lerp clamps its factor, so inputs above 4 stay at
		/// 12. Examples: 0.5 gives 1.5 and 2.5 gives 7.5.
		/// </summary>
		static public float DamageNormalToAdditive(FInt f)
		{
			float fF = f.ToFloat ();
			if (fF < 0)
				return 0;

			if (fF < 1)
				return Mathf.Lerp (0, GameplayUtils.ADDITIVE_REPRESENT_1, fF);

			return Mathf.Lerp( GameplayUtils.ADDITIVE_REPRESENT_1, GameplayUtils.ADDITIVE_REPRESENT_4, (fF - 1.0f )/ 3.0f );
		}

		/// <summary>
		/// Attributes below 1 carry nothing; otherwise each point carries 25, so 4 gives 100.
		/// </summary>
		static public FInt	GetCarryValue( int attribute )
		{
			if(  attribute < 1 )
				return FInt.ZERO;

			return new FInt(attribute*25);
		}

		//turnIdx 1-144
		static public bool CalculateIsDay(int turnIdx)
		{
			// Turns are 1-based; shifting to 0-based makes the first turn of each day index 0. The
			// first half of each day counts as daytime.
			turnIdx--;
			int dayIndex = turnIdx % NetTurnData.TURNS_IN_DAY;
			if (dayIndex < NetTurnData.TURNS_IN_HALF_DAY)
				return true;
			
			return false;
		}

		//turnIdx 1-144
		static public DayCycle GetDayPart(int turnIdx) {
			// Same 0-based shift as CalculateIsDay; the index within the day is divided by the
			// period length and cast to DayCycle.
			turnIdx--;
			int dayIndex = turnIdx % NetTurnData.TURNS_IN_DAY;         // 0-17
			int dayPart = (int)(dayIndex / NetTurnData.TURNS_IN_DAY_PERIOD);   // 0-5
			return (GameplayUtils.DayCycle)dayPart;
		}

		static public DBDef.Tag CalculateSeasonClient()
		{
			
			// Before turn data exists, the season of the first turn is used.
			if( Client.FSMCoreGame.GetTurnData() == null )
				return CalculateSeason( 1 );

			int turnIndex = Client.FSMCoreGame.GetTurnData().turnNumber;

			return CalculateSeason( turnIndex );
		}
		static public DBDef.Tag CalculateSeasonServer()
		{
			// A turn index of zero or less falls back to the first turn's season.
			if( Server.ServerManager.GetTurnManager().tunrIndex <= 0 )
				return CalculateSeason( 1 );

			int turnIndex = Server.ServerManager.GetTurnManager().tunrIndex;

			return CalculateSeason( turnIndex );
		}

		/// <summary>
		/// Demo mode halves the season length, so all season math speeds up when the debug flag is
		/// set.
		/// </summary>
		public static int GetSeasonLength()
		{
			if( PrinoVio.HoneyDebug.Get().useDemoMode )
				return 18;

			return 36;
		}

		//turnIdx = 1 .. 144
		public static DBDef.Tag CalculateSeason( int turnIdx )
		{
			turnIdx--;

			// The starting-season setting shifts the calendar by whole seasons, so the game can
			// begin in any season.
			int seasonStartFix = Common.NOGameDifficultySettings.GetInt("UI_STARTING_SEASON") * GetSeasonLength();

			int seasonN;
			// Example with setting 0 and length 36: turn 1 gives seasonN 0, then 1, and nSeason 1.
			// Turn 37 gives 1, then 2. After four seasons the value wraps through 0.
			seasonN	= (seasonStartFix+turnIdx) / GetSeasonLength();

			seasonN++;

			DBDef.Tag retVal = (DBDef.Tag)DBDef.TAG.SPRING;

			int challengeTypeInd = 550;
			int nSeason	= seasonN%4;
			// The season index modulo 4 is added to the fixed base 550 and cast to a tag. Callers
			// compare the result against the season tags.
			DBDef.Tag tmpTag	= (DBDef.Tag)(DBDef.TAG)(nSeason+challengeTypeInd);

			return tmpTag;
		}

		//turnIdx = 1 .. 144
		public static int GetDayPartCurentDot( int turnIdx )
		{
			turnIdx--;
			// Position within a repeating 9-turn cycle: turn 1 gives 1, turn 9 gives 9, turn 10
			// gives 1 again.
			int dayPartDot = (turnIdx % 9) + 1;	// 1-9
			return dayPartDot;
		}

		public static float GetSeasonalGather (DBDef.Resource r, int turnIndex)
		{
            // With seasons disabled by difficulty settings, gathering is never scaled.
            if (Common.NOGameDifficultySettings.GetInt("UI_SEASONS") == 0)
            {
                return 1.0f;
            }

			DBDef.Tag season = GameplayUtils.CalculateSeason (turnIndex);
				
			if (season == (DBDef.Tag)DBDef.TAG.SPRING) {
				return 1.0f + r.springMultiplier;
			}

			if (season == (DBDef.Tag)DBDef.TAG.SUMMER) {
				return 1.0f + r.summerMultiplier;
			}

			if (season == (DBDef.Tag)DBDef.TAG.AUTUMN) {
				return 1.0f + r.autumnMultiplier;
			}

			if (season == (DBDef.Tag)DBDef.TAG.WINTER) {
				return 1.0f + r.winterMultiplier;
			}

			// Reached only if the computed tag matches none of the four season tags.
			return 1.0f;
		}


		/// <summary>
		/// Scores the group in all three challenge types and returns the highest. On ties, mental
		/// wins over physical, and spirit wins over both.
		/// </summary>
		public static FInt GetTopGroupStrength( List< EntityReference<Server.Character> > characters ) 
		{
			FInt ph		= GetGroupStrength (DBDef.EChallengeType.TypePhysical, characters);
			FInt men	= GetGroupStrength (DBDef.EChallengeType.TypeMental, characters);
			FInt spi	= GetGroupStrength (DBDef.EChallengeType.TypeSpirit, characters);

			if( ph > men && ph > spi )
				return ph;

			if (men > spi)
				return men;

			return spi;
		}

		/// <summary>
		/// Thresholds start at 100, and each step grows by 18% with truncation: 100, 200, 318, 457
		/// and so on. Power 350 gives 3 stars. The result is clamped to 1 through 10, so anything
		/// below 100 still shows one star.
		/// </summary>
		public static int ConvertPowerToStar( FInt power )
		{
			int starCount = 0;
			int reqPower = 100;
			int incPower = 100;

			while( power >= reqPower )
			{
				starCount++;
				reqPower += incPower;
				incPower = (int)(incPower * 1.18f);
			}

			return Mathf.Clamp(starCount, 1, 10);
		}

		/// <summary>
		/// Each character becomes a pair: full strength including health and shielding (t0), and
		/// skill-only strength (t1). The pairs are scored by the list overload.
		/// </summary>
		public static FInt GetGroupStrength (DBDef.EChallengeType type, List< EntityReference<Server.Character> > characters) 
		{
			if( characters == null )
				return  Common.FInt.ZERO;

			List< Multitype<FInt,FInt> > group = new List<Multitype<FInt,FInt>>();

			foreach (EntityReference<Server.Character> chRef in characters) {
				ClientEntityCharacter ch = new ClientEntityCharacter( chRef.Get() );

				group.Add( new Multitype<FInt, FInt>(GetCharacterStrength( type, ch, false),  GetCharacterStrength (type, ch, true)) );
			}
				
			return GetGroupStrength( group );
		}

		public static FInt GetGroupStrength (DBDef.EChallengeType type, List<Server.Character> characters) 
		{
			if( characters == null )
				return  Common.FInt.ZERO;

			List< Multitype<FInt,FInt> > group = new List<Multitype<FInt,FInt>>();

			foreach (Server.Character chRef in characters) {
				ClientEntityCharacter ch = new ClientEntityCharacter( chRef );

				group.Add( new Multitype<FInt, FInt>(GetCharacterStrength( type, ch, false), GetCharacterStrength (type, ch, true)) );
			}

			return GetGroupStrength(group);
		}

		/// <summary>
		/// Greedily assigns 7 seats. Each pass picks the member with the highest value, using t0 on
		/// the first pick and t1 afterwards, divided by the member's pick count plus one. A
		/// member's nth pick costs n seats. Members with zero value are never picked.
		/// </summary>
		public static FInt GetGroupStrength( List< Multitype<FInt, FInt> > group )
		{
			int seats	= 7;
			int []  atts= new int[group.Count];

			for (;;) {
				int selected	= -1;
				FInt maxP		= new FInt( 0);
				for( int i = 0; i < group.Count; ++i )
				{
					FInt personValue = (atts[i] == 0) ? group[i].t0 : group[i].t1;
					personValue	/= (atts[i]+1);

					// more than 1 seat	= chance that second round member get better score
					if( personValue > maxP && (seats >= atts[i]+1) )
					{
						selected= i;
						maxP	= personValue;
					}
				}

				if( selected == -1 )
					break;

				atts[selected] ++;
				// Seats drop by the new pick count, so a member's picks cost 1, 3 and 6 seats
				// cumulatively.
				seats -= atts[selected];
			}

			FInt total = new FInt( 0);

			// Unpicked members add 0.45 * t0. Picked members add t0, plus (t0 + t1) * 0.5 for each
			// pick beyond the first. Example: A(10,6) and B(4,2) end with 3 and 1 picks, giving 10
			// + 16 + 4 = 30.
			for( int i = 0; i < group.Count; ++i )
			{
				int notAttacking= atts[i] > 0 ? 1 : 0;
				int defending	= Mathf.Max( 0, atts[i]-1);
				int notDefending= atts[i] == 0 ? 1 : 0;

				total	+=	group[i].t0*notDefending*0.45f +
							group[i].t0*notAttacking +
							(group[i].t0 + group[i].t1)*defending*0.5f;
			}

			return total;
		}

		/// <summary>
		/// Calculate Challenge Strength.
		/// </summary>
		public static FInt GetCharacterStrength( DBDef.EChallengeType type, ClientEntityCharacter character, bool excludeHealth = false )
		{
			FInt const_defence, const_defenceScalar, const_base, const_ess;
			FInt	current_hp					= character.GetAttribute( DBDef.TAG.HEALTH_PHYSICAL );
			FInt	current_hp_mental			= character.GetAttribute( DBDef.TAG.HEALTH_MENTAL );
			FInt	current_hp_spirit			= character.GetAttribute( DBDef.TAG.HEALTH_SPIRIT );

			// Zero mental health zeroes strength in every challenge type, not only mental.
			if( current_hp_mental	<= FInt.ZERO )
				return FInt.ZERO;

			// Each challenge type picks its own health pool, shielding, and the two attributes
			// passed on as ca1 and ca2 for skills whose main tag is CA_1 or CA_2.
			if ( type == DBDef.EChallengeType.TypePhysical)
			{
				if( current_hp	<= FInt.ZERO )
					return FInt.ZERO;
				
				const_defence	= current_hp;
				const_defenceScalar	= character.GetAttribute( DBDef.TAG.SHIELDING_PHYSICAL);
				const_base			= character.GetAttribute ( DBDef.TAG.STRENGTH );
				const_ess			= character.GetAttribute ( DBDef.TAG.PERCEPTION );
			} else if (type == DBDef.EChallengeType.TypeMental) {
				if( current_hp_mental	<= FInt.ZERO )
					return FInt.ZERO;

				const_defence	= current_hp_mental;
				const_defenceScalar	= character.GetAttribute( DBDef.TAG.SHIELDING_MENTAL);
				const_base			= character.GetAttribute ( DBDef.TAG.INTELLIGENCE );
				const_ess			= character.GetAttribute ( DBDef.TAG.WISDOM );
			} else {
				if( current_hp_spirit	<= FInt.ZERO )
					return FInt.ZERO;

				const_defence	= current_hp_spirit;
				const_defenceScalar	= character.GetAttribute( DBDef.TAG.SHIELDING_SPIRIT);
				const_base			= character.GetAttribute ( DBDef.TAG.MYSTICISM );
				const_ess			= character.GetAttribute ( DBDef.TAG.DESTINY );
			}

			if( excludeHealth)
				return GetCharacterSkillPower (const_base, const_ess, type, character);

			return  const_defence + const_defenceScalar + GetCharacterSkillPower (const_base, const_ess, type, character);
		}

		/// <summary>
		/// Learned, effect and equipment skills share the two accumulators. The result is the
		/// single strongest attack or cast subskill plus half the sum of all triggered subskills.
		/// </summary>
		static private FInt GetCharacterSkillPower(FInt ca1, FInt ca2, DBDef.EChallengeType type, ClientEntityCharacter character )
		{
			FInt power = new FInt (0);
			FInt triggersPower = new FInt (0);

			GetSkillPower( ca1, ca2, character, character.LearnedSkills, type, ref triggersPower, ref power );
			GetSkillPower( ca1, ca2, character, character.EffectsSkills, type, ref triggersPower, ref power );
			GetSkillPower( ca1, ca2, character, character.EquipmentSkills, type, ref triggersPower, ref power );

			return triggersPower*.5f + power;
		}

		/// <summary>
		/// With a main attribute, power is its value times 2.5. Otherwise it is half the summed
		/// base essence, raised 20% per level above 1; essence 4 at level 3 gives 0.5 * 4 * 1.4 =
		/// 2.8.
		/// </summary>
		public static FInt GetSkillPowerSimple( NetSkill ns)
		{
			if( ns.MainAtt!= null )
			{
				FInt spData = (ns.MainAtt.value*2.5f);

				return spData;
			}

			//find essenec count
			FInt totalValue = Common.FInt.ZERO;
			foreach( DBDef.CountedTag item in ns.GetSkill().baseEssence)
			{
				totalValue += item.amount;
			}

			float val	= totalValue.ToFloat();
			float mul	= (ns.SkillLevel.ToFloat()-1.0f)*GameplayUtils.ADDITIVE_BASE_ATT_SCALAR;

			return new FInt(0.5f*val*(1.0f+mul));
		}

		/// <summary>
		/// The base comes from the main multiplier times 2.5, times mainAtt when requested, or else
		/// from the essence formula used in GetSkillPowerSimple. It is then multiplied by the
		/// subskill's attribute named after the challenge type (zero counts as 1) and by each icon
		/// value above zero.
		/// </summary>
		public static FInt GetSubskillPower( SkillInstance si, DBDef.Skill s, DBDef.Subskill ss, DBDef.EChallengeType type, FInt mainAtt, bool applyMainAtt = false)
		{
			DBDef.Tag mainTag = si.GetGeneralMainTag(ss);

			FInt spData				= FInt.ZERO;
			FInt ssLevel	= si.level;

			if (mainTag != null) {
				Common.FInt mul = si.GetGeneralMainMultiplier (ss);
				spData = (mul * 2.5f);
				if (applyMainAtt) {
					spData *= mainAtt;
				}
			} else {
				//find essenec count
				FInt totalValue = Common.FInt.ZERO;
				foreach (DBDef.CountedTag item in s.baseEssence) {
					totalValue += item.amount;
				}

				float val = totalValue.ToFloat ();
				float mul = ((float)ssLevel.ToFloat () - 1.0f) * GameplayUtils.ADDITIVE_BASE_ATT_SCALAR;

				spData = new FInt ( 0.5f * (val * (1.0f +  mul)));								
			}

			FInt bonusSS	= si.GetFloatAttribute (ss, type.ToString ());
			if (bonusSS == 0) {
				bonusSS = FInt.ONE;
			}
			spData	*= bonusSS;
			if (ss.shortInfo != null) {
				if (ss.shortInfo.damageIcon != null && ss.shortInfo.damageIcon.data > 0) {
					spData *= ss.shortInfo.damageIcon.data;
				}

				if (ss.shortInfo.targetIcon != null && ss.shortInfo.targetIcon.data > 0) {
					spData *= ss.shortInfo.targetIcon.data;
				}
				if (ss.shortInfo.triggerTypeIcon != null && ss.shortInfo.triggerTypeIcon.data > 0) {
					spData *= ss.shortInfo.triggerTypeIcon.data;
				}
			}

			return spData;
		}

		/// <summary>
		/// Only subskills that list the requested challenge type count. The SkillInstance is
		/// created lazily, at most once per skill, at the stored level.
		/// </summary>
		static void GetSkillPower( FInt ca1, FInt ca2, ClientEntityCharacter character, NetList skills, DBDef.EChallengeType type, ref FInt triggersPower, ref FInt power )
		{
			if( skills != null && !skills.IsNullOrEmpty())
			{
				foreach (NetType item in (skills.value)) 
				{

					var s = (NetSkillData) item;
					string dbRef	= s.dbRef;
					FInt level		= s.level;
					int counter		= s.counter;
					float delay		= s.delayScaler;

					DBDef.Skill s2		= ((DBDef.Skill)dbRef);
					SkillInstance si	= null;

					foreach (DBDef.Subskill ss in s2.skillSubskills) {

						if( ss.challengeTypes == null 
							|| (Array.FindIndex(ss.challengeTypes, x => x == type)) < 0 ) {
							continue;
						}

						if( si == null )
						{
							si = SkillInstance.Instantiate (s2, level);
						}
												
						DBDef.Tag mainTag = si.GetGeneralMainTag(ss);
						FInt powerFromSkill	= FInt.ZERO;
						if( mainTag != null )
						{
							FInt mainAttribute	= FInt.ZERO;

							// CA_1 and CA_2 stand for the type-specific attributes chosen in
							// GetCharacterStrength; any other main tag is read directly from the
							// character.
							if (mainTag == (DBDef.Tag)DBDef.TAG.CA_1)
							{
								mainAttribute	= ca1;
							} else if (mainTag == (DBDef.Tag)DBDef.TAG.CA_2) {
								mainAttribute	= ca2;
							} else {
								mainAttribute	= character.GetAttribute(mainTag);
							}

							powerFromSkill = GetSubskillPower( si, s2, ss, type, mainAttribute, true);
						} else {
							
							powerFromSkill = GetSubskillPower( si, s2, ss, type, FInt.ZERO, false);
						}
						

						// Active actions keep only the maximum, since one action is used at a
						// time. All other trigger groups are summed into triggersPower.
						switch (ss.trigger.triggerGroup) {
						case DBDef.ETriggerGroupType.DoAttack:
						case DBDef.ETriggerGroupType.DoAlternateAttack:
						case DBDef.ETriggerGroupType.DoCast:
						case DBDef.ETriggerGroupType.DoCastInstant:
							if (powerFromSkill > power) {
								power = powerFromSkill;
							}
							break;
						default:
							triggersPower += powerFromSkill;
							break;
						}

					}
				}
			}
		}


		/// <summary>
		/// Seconds since a fixed UTC reference point, truncated to int. SecondsToTime reverses
		/// this.
		/// </summary>
		public static int TimeToSeconds( DateTime dt) {
			TimeSpan dif = dt.Subtract (new DateTime (1984, 12, 12, 9, 12, 0, DateTimeKind.Utc));
			return (int)dif.TotalSeconds;
		}

		public static DateTime SecondsToTime( int time) {
			TimeSpan timeSpan = TimeSpan.FromSeconds ((double)time);
			DateTime dt = new DateTime (1984, 12, 12, 9, 12, 0, DateTimeKind.Utc) + timeSpan;

			return dt;
		}

		/// <summary>
		/// Formats only the date part of the converted time as day/month/year.
		/// </summary>
		public static string SecondsToTimeString( int time) {
			DateTime dt = GameplayUtils.SecondsToTime( time );

			return dt.ToString("dd/MM/yyyy");
		}

		/// <summary>
		/// GetDayPart casts its computed index directly to this enum; MAX equals the number of
		/// parts.
		/// </summary>
		public enum DayCycle
		{
			Morning = 0,
			Noon = 1,
			Afternoon = 2,
			Evening = 3,
			Midnight = 4,
			Dawn = 5,
			MAX = 6,
		}
	}
}
