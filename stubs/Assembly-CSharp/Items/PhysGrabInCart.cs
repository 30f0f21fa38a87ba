// Stand-in for the game's PhysGrabInCart: the objects a cart holds now, each kept while the cart keeps finding it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabInCart : MonoBehaviour
{
    public class CartObject
    {
        public PhysGrabObject physGrabObject;
        public float timer;
    }

    public PhysGrabCart cart;
    public List<CartObject> inCartObjects = new List<CartObject>();

    private void Awake()
    {
        if (!cart) cart = GetComponentInParent<PhysGrabCart>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Add(PhysGrabObject obj)
    {
        if (!obj) return;
        CartObject entry = inCartObjects.Find(item => item.physGrabObject == obj);
        if (entry == null) inCartObjects.Add(entry = new CartObject { physGrabObject = obj });
        entry.timer = 0.25f;
    }

    private void Update()
    {
        foreach (CartObject entry in inCartObjects) entry.timer -= Time.deltaTime;
        inCartObjects.RemoveAll(entry => !entry.physGrabObject || entry.timer <= 0f);
    }
}
