/*
 * Derives each creature's spawn and despawn time windows, action multiplier and active cap from
 * its index and tier using modular arithmetic, and Identity joins four of these values into one
 * colon-separated string.
 */
namespace AfterHours;
internal static class EncounterRules
{
 internal static float SpawnMin(int i,int tier)=>42f+tier*8f+i%7*4.5f+i*.03f;
 internal static float SpawnMax(int i,int tier)=>SpawnMin(i,tier)+24f+i%5*5f;
 internal static float DespawnMin(int i)=>32f+i%6*4.5f+i*.02f;
 internal static float DespawnMax(int i)=>DespawnMin(i)+22f+i%4*6f;
 internal static float Action(int i,int tier)=>System.Math.Min(1.28f,.82f+tier*.08f+i%5*.055f);
 internal static int MaxActive(int i)=>i is 5 or 21 or 26 or 35 ? 2 : 1;
 internal static string Identity(int i,int tier)=>SpawnMin(i,tier).ToString("F2")+":"+SpawnMax(i,tier).ToString("F2")+":"+DespawnMin(i).ToString("F2")+":"+Action(i,tier).ToString("F3");
}
