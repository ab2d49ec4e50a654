/*
 * Models a circle whose size lives in a radius field, from which Diameter and Area are derived;
 * Draw sets Radius from a fresh Foo and then raises Moved.
 */
using Sample.Core;

namespace Sample.App;

[Marker]
public class Circle : Shape, IDrawable
{
    private Foo[] _foos = [];
    private List<Foo> _list = new();
    protected internal int Shared;
    private protected int Family;
    public static int Made;
    public event EventHandler Moved;
    private double _radius;

    static Circle()
    {
        Made = 0;
    }

    /// <summary>
    /// Parameterless construction chains to the radius constructor, giving a unit radius.
    /// </summary>
    public Circle() : this(1.0)
    {
    }

    public Circle(double radius)
    {
        _radius = radius;
    }

    public double Radius { get; set; }

    public double Diameter
    {
        get { return _radius * 2; }
        // Setting the diameter halves it into _radius, so a diameter of 10 stores 5.
        set { _radius = value / 2; }
    }

    public int this[int index] => index;

    public override double Area() => _radius * _radius * Math.PI;

    public void Draw()
    {
        var box = new Box<int>();
        box.Put(3.Twice());
        Transform transform = v => v;
        transform(2);
        var foo = new Foo();
        foo.X++;
        Radius = foo.X;
        // The null-conditional call skips raising Moved when no handler is subscribed.
        Moved?.Invoke(this, EventArgs.Empty);
    }

    public static Circle operator +(Circle a, Circle b) => new Circle { Radius = a.Radius + b.Radius };

    public object Check(object shape)
    {
        try
        {
            return (Shape)shape;
        }
        catch (ShapeException)
        {
            return typeof(Point);
        }
    }

    /// <summary>
    /// When a and b are both positive, b grows by a before the switch, so a=1, b=1 gives b=2 and
    /// returns 2; any other negative input returns -1, and the remaining inputs reset b to 0 and
    /// return 0.
    /// </summary>
    public int Grade(int a, int b)
    {
        if (a > 0 && b > 0)
        {
            for (var i = 0; i < a; i++)
            {
                b++;
            }
        }
        else if (a < 0 || b < 0)
        {
            return -1;
        }
        else
        {
            b = 0;
        }
        switch (b)
        {
            case 1:
                return 1;
            case 2:
                return 2;
            default:
                return 0;
        }
    }

    public int Branches(bool a, bool b)
    {
        if (a) return 1;
        if (a) if (b) Calc();
        var f = new Foo { X = Calc() };
        return 0;
    }

    private int Calc() => 1;
}
