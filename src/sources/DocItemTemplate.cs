using System.Windows.Media;

namespace SolneNo
{
    public class DocItemTemplate
    {
        public DocItemTemplate(DocItem item) { }
        public virtual string Name { get; }
        public virtual string Desc { get; }
        public virtual ImageSource Icon { get; }
        public virtual string Align { get; }
        public string Date { get; }
        public string Path { get; }
        public string ExtDesc { get; }
        public string Size { get; }
        public string DateTime { get; }
    }
}
