/*
 * Inherits everything from Order and adds no members.
 */
namespace Quanevel.Mobile.Android.Classes
{
    public class DispensaryOrder : Order
    {
    }
}
