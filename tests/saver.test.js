// Starts the built AmbientHumboldt.scr with mono as a user would, on the X display that .ci/run provides.
const test = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');

const exe = path.join(__dirname, '../src/bin/Debug/net48/AmbientHumboldt.scr');
const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
const newHome = () => fs.mkdtempSync(path.join(os.tmpdir(), 'humboldt-'));
// LocalAppData under Mono.
const rootOf = home => path.join(home, '.local/share/AmbientHumboldt');
const log = home => fs.readFileSync(path.join(rootOf(home), 'log.txt'), 'utf8');

function start(home, ...args) {
    const env = { ...process.env, HOME: home };
    delete env.XDG_DATA_HOME;
    const child = spawn('mono', [exe, ...args], { env, stdio: 'ignore' });
    child.exited = new Promise(resolve => child.on('exit', resolve));
    child.within = ms => Promise.race([child.exited, sleep(ms).then(() => 'running')]);
    return child;
}

async function waitFor(check) {
    while (!check())
        await sleep(100);
}

test('settings shows its message box and OK ends it', { timeout: 60000 }, async () => {
    for (const args of [['/c:1234'], []]) {
        const child = start(newHome(), ...args);
        const window = execFileSync('xdotool', ['search', '--sync', '--name', '^Ambient Humboldt$']).toString().split('\n')[0];
        execFileSync('xdotool', ['key', '--window', window, 'Return'], { stdio: 'ignore' });
        assert.strictEqual(await child.within(5000), 0);
    }
});

test('preview and other switches exit at once and write nothing', { timeout: 30000 }, async () => {
    for (const args of [['/p', '1234'], ['/x']]) {
        const home = newHome();
        assert.strictEqual(await start(home, ...args).within(5000), 0);
        assert.ok(!fs.existsSync(rootOf(home)));
    }
});

const home = newHome();

test('test window loads the extracted page, reports and exits at 9 s', { timeout: 30000 }, async () => {
    fs.mkdirSync(path.join(rootOf(home), 'app-old'), { recursive: true });
    const started = Date.now();
    assert.strictEqual(await start(home, '/w').exited, 0);
    assert.ok(Date.now() - started > 9000);
    assert.match(log(home), /screen 0 loaded: True/);
    assert.strictEqual(log(home).match(/ test: /g).length, 1);
    const apps = fs.readdirSync(rootOf(home)).filter(name => name.startsWith('app-'));
    assert.strictEqual(apps.length, 1);
    assert.ok(apps[0] !== 'app-old');
    assert.ok(fs.existsSync(path.join(rootOf(home), apps[0], 'web/index.html')));
    assert.ok(fs.existsSync(path.join(rootOf(home), apps[0], 'ready')));
});

test('screen saver reuses the extraction and ends on input after 1 s', { timeout: 30000 }, async () => {
    const app = fs.readdirSync(rootOf(home)).find(name => name.startsWith('app-'));
    const page = path.join(rootOf(home), app, 'web/index.html');
    fs.utimesSync(page, 1, 1);
    const child = start(home, '/s');
    await waitFor(() => log(home).match(/loaded: True/g).length === 2);
    assert.strictEqual(await child.within(2000), 'running');
    execFileSync('xdotool', ['mousemove', '10', '10', 'mousemove', '20', '20']);
    assert.strictEqual(await child.within(1500), 0);
    assert.strictEqual(fs.statSync(page).mtimeMs, 1000);
});

test('a failure in Saver.Run ends with exit code 1', { timeout: 30000 }, async () => {
    const home = newHome();
    fs.mkdirSync(path.dirname(rootOf(home)), { recursive: true });
    fs.writeFileSync(rootOf(home), '');
    assert.strictEqual(await start(home, '/w').within(15000), 1);
});
