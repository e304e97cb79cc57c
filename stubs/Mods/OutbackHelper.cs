// Stand-in for OutbackHelper's moving touch switch (that mod cannot be had here): when touched, its triggered
// routine emits 16 white fire particles.
using System;
using System.Collections;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.OutbackHelper;

[CustomEntity("OutbackHelper/MovingTouchSwitch")]
public class MovingTouchSwitch : TouchSwitch
{
    public MovingTouchSwitch(EntityData data, Vector2 offset) : base(data, offset) => OnActivate = () => Add(new Coroutine(TriggeredSwitch()));

    private IEnumerator TriggeredSwitch()
    {
        for (int i = 0; i < 16; i++)
            Level.Particles.Emit(P_FireWhite, Position, MathF.PI / 8f * i);
        yield break;
    }
}
