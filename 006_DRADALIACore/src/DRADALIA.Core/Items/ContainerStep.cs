namespace DRADALIA.Core.Items;

/// <summary>A container's next step, from its current state.</summary>
public enum ContainerStep
{
	Gone,           // its Opened or Exploded flag is set
	Harvest,        // a plant or a mineral
	Trap,           // a trap to disarm first
	Lock,           // a lock to pick first
	Open,           // straight on to the contents
}

public enum LockResult
{
	NoOne,           // no one in the party with the skill
	FarBeyond,       // a lock of level 10 or more
	Try,             // under 3 levels beyond his rating
	Pick,            // under 6
	Open,            // 6 or more
	TooTired,        // the stamina fee unpayable
	Picked,          // the lock opened
}
