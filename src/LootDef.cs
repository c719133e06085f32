/*
 * Plain data record for one loot item: identity, text, value range, mass and flags.
 */
namespace AfterHours;

public class LootDef{public string id,name,size,color,description,effect;public int index,valueMin,valueMax;public float mass;public bool meme;}
