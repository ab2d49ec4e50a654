/*
 * Supplies the base shape, drawing interface and small helper types that Circle uses.
 */
namespace Sample.Core;

public abstract class Shape
{
    public abstract double Area();
}

public interface IDrawable
{
    void Draw();
}

public class Foo
{
    public int X { get; set; }
}

public class Box<T>
{
    public void Put(T item)
    {
    }

    public class Lid
    {
    }
}

public static class Extensions
{
    public static int Twice(this int value) => value * 2;
}

public enum Color
{
    Red,
    /// <summary>
    /// Red defaults to 0 and Green is explicitly 2, leaving 1 unnamed.
    /// </summary>
    Green = 2
}

public record Point(int X, int Y);

public delegate int Transform(int value);

public class MarkerAttribute : Attribute
{
}

public class ShapeException : Exception
{
}
