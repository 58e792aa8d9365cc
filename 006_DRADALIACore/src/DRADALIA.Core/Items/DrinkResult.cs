/*
 * Three results of drinking: Drunk at zero, then NotNow and NotInTrek.
 */
namespace DRADALIA.Core.Items;

public enum DrinkResult
{
    Drunk,
    NotNow,
    NotInTrek,
}
