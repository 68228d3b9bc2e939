/*
 * AncMode values with explicit codes 0x00 to 0x02, plus the EqType and Product enums.
 */
namespace Zalvito.Data
{
    public enum AncMode
    {
        Quiet = 0x00,
        VeryQuiet = 0x01,
        AncOff = 0x02
    }

    public enum EqType {
        System,
        Customize,
        Auditory
    }

    public enum Product
    {
        Zalvito,
        Zalvito_83
    }

}
