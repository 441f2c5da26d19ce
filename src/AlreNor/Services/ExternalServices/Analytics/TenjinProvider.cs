/*
 * Declares an empty class with no members and no base type.
 */
namespace AlreNor.Services.ExternalServices.Analytics
{
	public class TenjinProvider
	{
	}
}
