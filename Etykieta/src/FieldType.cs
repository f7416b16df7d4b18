/*
 * Enumerates the kinds of input a label field can be.
 */
namespace Etykieta
{
    public enum FieldType
    {
        Text,
        Number,
        Date,
        Combo
    }
}
