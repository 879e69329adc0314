// Runs the aquarium page's script with the smallest fake window, document and canvas that it needs.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

const html = fs.readFileSync(path.join(__dirname, '../src/web/index.html'), 'utf8');
const script = /<script>([\s\S]*)<\/script>/.exec(html)[1];

// Loads the page and draws the given number of frames, 16 ms apart; the context records every call.
function load(search, frames) {
    const calls = [];
    const context = new Proxy({}, {
        get: (target, name) => (...args) => calls.push([name, ...args]),
        set: (target, name, value) => calls.push([name, value])
    });
    const canvas = { style: {}, getContext: () => context };
    let queued = [];
    const window = {
        innerWidth: 640, innerHeight: 360, devicePixelRatio: 2, location: { search },
        document: { querySelector: () => canvas },
        addEventListener: () => {},
        requestAnimationFrame: callback => queued.push(callback)
    };
    window.window = window;
    vm.runInNewContext(script, window);
    for (let i = 0; i < frames; i++) {
        const next = queued;
        queued = [];
        next.forEach(callback => callback(i * 16));
    }
    return { stats: window.ambientHumboldt.stats(), calls };
}

test('stats count the frames drawn, the fish and the canvas in device pixels', () => {
    // 70 frames end at 1104 ms, and the last second holds those from 112 ms on.
    const stats = load('?seed=50000', 70).stats;
    assert.strictEqual(stats.frames, 70);
    assert.strictEqual(stats.fps, 63);
    assert.strictEqual(stats.fish, 24);
    assert.strictEqual(stats.canvas, '1280x720');
});

test('the same seed draws the same school and another seed a different one', () => {
    const first = JSON.stringify(load('?seed=50000', 1).calls);
    assert.strictEqual(JSON.stringify(load('?seed=50000', 1).calls), first);
    assert.notStrictEqual(JSON.stringify(load('?seed=57919', 1).calls), first);
    assert.ok(load('', 1).calls.some(call => call[0] === 'ellipse'));
});
