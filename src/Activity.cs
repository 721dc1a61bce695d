/*
 * Maps an activity class name to its EActivityClassType by exact, case-sensitive comparison with
 * "Admin", "Method" and "Maintenance"; a null name, or any other spelling such as "admin", falls
 * through to Production.
 */
namespace Cyravo.CymeVo
{
    public class Activity
    {
        public static EActivityClassType GetActivityClassType(string activityClassName)
        {
            if (activityClassName != null)
            {
                if (activityClassName == "Admin")
                {
                    return EActivityClassType.Admin;
                }
                if (activityClassName == "Method")
                {
                    return EActivityClassType.Method;
                }
                if (activityClassName == "Maintenance")
                {
                    return EActivityClassType.Maintenance;
                }
            }
            return EActivityClassType.Production;
        }
    }
}
