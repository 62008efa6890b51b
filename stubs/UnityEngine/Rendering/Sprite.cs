// Stand-in for Unity's UnityEngine.Sprite: a blank named placeholder (Unity makes sprites from textures; the host names one).
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }
}
