/*
 * Selects between two experience-level sets: BASE (0) and RP (1).
 */
namespace DBDef {
   



    public enum EXP_LVL {
		BASE,


        RP,
    }
}
