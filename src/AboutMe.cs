/*
 * Exposes the assembly that contains AboutMe, reached through its type information.
 */
using System.Reflection;

namespace TELTATRO.ServiceInfrastructure;

public class AboutMe
{
    public static Assembly Assembly => typeof(AboutMe).GetTypeInfo().Assembly;
}
