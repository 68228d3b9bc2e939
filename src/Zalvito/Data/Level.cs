/*
 * A plain holder for four display strings, title, image, score and description, all public and
 * writable after construction.
 */
namespace Zalvito.Data
{
    public class Level
    {
        public Level(string title, string image, string score, string desc)
        {
            Title = title;
            Image = image;
            Score = score;
            Desc = desc;
        }
        public string Title;
        public string Image;
        public string Score;
        public string Desc;
    }
}
