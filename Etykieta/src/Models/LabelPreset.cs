/*
 * Holds one label size preset: a name, width and height in millimetres, print resolution and print
 * speed.
 */
namespace Etykieta.Models
{
    public class LabelPreset
    {
        public int Id { get; set; }
        public string Nazwa { get; set; } = "";
        public int SzerokoscMm { get; set; }
        public int WysokoscMm { get; set; }
        public int Dpi { get; set; }          // 203/300/600
        public int PredkoscIps { get; set; }  // 40/43/8 etc.
    }
}
