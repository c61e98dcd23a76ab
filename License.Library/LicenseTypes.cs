/*
 * Lists the license kinds with explicit values 1 to 5; none is 0.
 */
namespace License.Library;

public enum LicenseTypes
{
    Vollversion = 1,
    Testversion = 2,
    Mietversion = 3,
    Kostenlos = 4,
    KostenlosDemoBenutzt = 5,
}
