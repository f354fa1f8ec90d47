/*
 * Keeps float keys and int items in parallel arrays as an implicit binary tree with the smallest
 * key at index 0. Push sifts a new entry up and Pop removes the root and sifts the last entry
 * down. When full, both arrays double, and Clear only resets count, so the storage is reused.
 */
using System;

// Binary min-heap, zero allocation once it has grown to its working size.
public class TerrainBuilderMinHeap
{
    public int count;
    private float[] keys;
    private int[] items;

    public TerrainBuilderMinHeap(int capacity)
    {
        // A capacity below 16 is raised to 16, so doubling never starts from zero.
        if (capacity < 16) capacity = 16;
        keys = new float[capacity];
        items = new int[capacity];
        count = 0;
    }

    public void Clear()
    {
        count = 0;
    }

    public void Push(float key, int item)
    {
        if (count == keys.Length)
        {
            Array.Resize(ref keys, keys.Length * 2);
            Array.Resize(ref items, items.Length * 2);
        }

        int i = count++;
        while (i > 0)
        {
            int parent = (i - 1) >> 1;
            // Because the test is <=, a new key rises only past parents with strictly larger keys.
            if (keys[parent] <= key) break;
            keys[i] = keys[parent];
            items[i] = items[parent];
            i = parent;
        }
        keys[i] = key;
        items[i] = item;
    }

    public bool Pop(out float key, out int item)
    {
        // On an empty heap this returns false with key 0 and item -1.
        if (count == 0) { key = 0f; item = -1; return false; }

        key = keys[0];
        item = items[0];
        count--;
        if (count == 0) return true;

        float k = keys[count];
        int it = items[count];
        int i = 0;
        while (true)
        {
            int left = (i << 1) + 1;
            if (left >= count) break;
            int right = left + 1;
            // This picks the smaller child, and the left child wins ties.
            int child = (right < count && keys[right] < keys[left]) ? right : left;
            if (keys[child] >= k) break;
            keys[i] = keys[child];
            items[i] = items[child];
            i = child;
        }
        keys[i] = k;
        items[i] = it;
        return true;
    }
}
