/*
 * Four IC types as plain enum members, numbered from zero in order.
 */
namespace TwsTester.anc_tuning_2020.manual
{
    public enum ICType
    {
        PRU267,
        PRU279,
        PRU281,
        PRU327,
    }
}
