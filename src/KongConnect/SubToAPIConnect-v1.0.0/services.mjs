// Reaps what the launcher leaves behind: every entry of <per-user folder>/Releases but the
// release folder this runs in, i.e. older releases, replaced bundles and failed stagings.
import { readdirSync, rmSync } from 'node:fs';
import { basename, join } from 'node:path';

const releases = join(process.argv[2], 'Releases');
const current = basename(process.cwd());
for (const name of readdirSync(releases))
{
    if (name !== current) rmSync(join(releases, name), { recursive: true, force: true });
}
