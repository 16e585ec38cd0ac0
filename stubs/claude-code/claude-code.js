// Stand-in für Claude Code, den Host, der den Mod lädt (den Host selbst gibt es hier nicht in einer Form, die
// Mods lädt). Er tut nur den Teil des Hosts, den der Mod braucht: findet die Mods über
// env.CLAUDE_CODE_PLUGIN_DIRS in $HOME/.claude/settings.json (Einträge durch ";" getrennt), lädt aus jedem
// Ordner die "modules" aus hooks/hooks.json (TypeScript, die Typen entfernt das Paket typescript), ruft ihr
// register(on) auf und spielt eine Sitzung: session.start, dann session.measure. session.usage antwortet mit
// den Werten von der Kommandozeile.
//   node claude-code.js FUENF_PROZENT FUENF_RESET WOCHE_PROZENT WOCHE_RESET
//   z. B. node claude-code.js 13 2026-12-13T17:00:00Z 2 2026-12-19T10:00:00Z
'use strict'
const fs = require('fs')
const os = require('os')
const path = require('path')
const ts = require('typescript')

const [fuenf, fuenfReset, woche, wocheReset] = process.argv.slice(2)
if (woche === undefined || isNaN(Number(fuenf)) || isNaN(Number(woche))) {
  console.error('Aufruf: node claude-code.js FUENF_PROZENT FUENF_RESET WOCHE_PROZENT WOCHE_RESET')
  process.exit(2)
}

// Der Host reicht jedem Handler $ mit Umgebung, Dateien und dem Verbrauch der Sitzung.
const $ = {
  env: { get: async name => process.env[name] },
  fs: {
    read: async datei => fs.readFileSync(datei, 'utf8'),
    write: async (datei, text) => fs.writeFileSync(datei, text)
  },
  session: {
    usage: async ({ breakdown }) => ({
      breakdown,
      rateLimits: [
        { kind: 'five_hour', percentUsed: Number(fuenf), resetsAt: fuenfReset },
        { kind: 'seven_day', percentUsed: Number(woche), resetsAt: wocheReset }
      ]
    })
  }
}

const handler = {}
const on = (ereignis, h) => { (handler[ereignis] = handler[ereignis] || []).push(h) }

function modsLaden () {
  let einstellungen = {}
  try { einstellungen = JSON.parse(fs.readFileSync(path.join(os.homedir(), '.claude', 'settings.json'), 'utf8')) } catch {}
  const ordner = ((einstellungen.env || {}).CLAUDE_CODE_PLUGIN_DIRS || '').split(';').map(s => s.trim()).filter(Boolean)
  for (const mod of ordner) {
    const hooks = path.join(mod, 'hooks')
    let module = []
    try { module = JSON.parse(fs.readFileSync(path.join(hooks, 'hooks.json'), 'utf8')).modules || [] } catch (e) {
      console.error(`Mod ${mod}: hooks/hooks.json fehlt oder ist kaputt`)
      continue
    }
    for (const datei of module) {
      const quelle = path.resolve(hooks, datei)
      const js = ts.transpileModule(fs.readFileSync(quelle, 'utf8'), {
        compilerOptions: { module: ts.ModuleKind.CommonJS, target: ts.ScriptTarget.ES2020 }
      }).outputText
      const m = { exports: {} }
      new Function('exports', 'require', 'module', js)(m.exports, require, m)
      if (typeof m.exports.register !== 'function') { console.error(`${quelle}: kein register`); continue }
      m.exports.register(on)
      console.log(`geladen: ${quelle}`)
    }
  }
}

// Die Handler laufen nacheinander; next(e) ruft den nächsten, nach dem letzten den Schritt des Hosts.
async function feuern (ereignis, e) {
  const liste = handler[ereignis] || []
  const lauf = (i, e) => i < liste.length ? liste[i]($, e, e2 => lauf(i + 1, e2)) : Promise.resolve({ ereignis, ok: true })
  await lauf(0, e)
  console.log(`${ereignis}: ${liste.length} Handler`)
}

modsLaden()
feuern('session.start', { ereignis: 'session.start' })
  .then(() => feuern('session.measure', { ereignis: 'session.measure' }))
  .catch(e => { console.error(e); process.exit(1) })
