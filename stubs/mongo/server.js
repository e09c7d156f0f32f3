// Stand-in for a MongoDB server, since no registry serves one: it answers, on loopback and with data
// in memory, the commands that MongoDB.Driver sends for DorleTor's calls. Query matching, update
// operators and aggregation stages are handed to mingo, wire documents to bson.
// Start: node server.js [port]  (or the setting MONGO_PORT; port 0 takes a free one).
'use strict';
const net = require('net');
const { BSON, ObjectId } = require('bson');
const { Query, Aggregator, update: applyUpdate } = require('mingo');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map();
let connections = 0;
let requests = 0;

function collection(db, name) {
    if (!databases.has(db)) databases.set(db, new Map());
    const collections = databases.get(db);
    if (!collections.has(name)) collections.set(name, { docs: [], indexes: new Map([['_id_', { _id: 1 }]]) });
    return collections.get(name);
}

// As a real server does, the first batch holds batchSize documents (101 when none is asked) and
// the rest stays on an open cursor until getMore drains it or killCursors closes it.
const cursors = new Map();
let cursorIds = 0;

function cursorReply(db, name, docs, batchSize = 101) {
    const ns = `${db}.${name}`;
    let id = BSON.Long.ZERO;
    if (docs.length > batchSize) {
        id = BSON.Long.fromNumber(++cursorIds);
        cursors.set(id.toString(), { ns, docs: docs.slice(batchSize) });
    }
    return { cursor: { firstBatch: docs.slice(0, batchSize), id, ns }, ok: 1 };
}

function matching(docs, filter, sort) {
    let cursor = new Query(filter || {}).find(docs);
    if (sort && Object.keys(sort).length) cursor = cursor.sort(sort);
    return cursor.all();
}

// The values at a dotted path, arrays opened; a missing value counts as null, as $lookup has it.
function valuesAt(doc, path) {
    let values = [doc];
    for (const key of path.split('.')) {
        values = values.flatMap(v => (v !== null && typeof v === 'object' ? [v[key]] : [undefined]))
            .flatMap(v => (Array.isArray(v) ? v : [v]));
    }
    return values.map(v => (v === undefined ? null : v));
}

function keyOf(value) {
    if (value instanceof ObjectId) return 'o' + value.toHexString();
    if (value instanceof Date) return 'd' + value.getTime();
    return typeof value + ':' + JSON.stringify(value);
}

function lookup(db, docs, spec) {
    const foreign = collection(db, spec.from).docs;
    return docs.map(doc => {
        let matches = foreign;
        if (spec.localField !== undefined) {
            const local = new Set(valuesAt(doc, spec.localField).map(keyOf));
            matches = foreign.filter(f => valuesAt(f, spec.foreignField).some(v => local.has(keyOf(v))));
        }
        if (spec.pipeline) matches = aggregate(db, matches, spec.pipeline);
        return { ...doc, [spec.as]: matches };
    });
}

function aggregate(db, docs, pipeline) {
    for (const stage of pipeline) {
        docs = stage.$lookup ? lookup(db, docs, stage.$lookup) : new Aggregator([stage]).run(docs);
    }
    return docs;
}

// The document an upsert starts from: the equality fields of its filter.
function seed(filter, doc = {}) {
    for (const [key, value] of Object.entries(filter || {})) {
        if (key === '$and') value.forEach(part => seed(part, doc));
        if (key.startsWith('$')) continue;
        const operators = value !== null && typeof value === 'object' && !(value instanceof Date) && !(value instanceof ObjectId)
            && Object.keys(value).some(k => k.startsWith('$'));
        if (value instanceof RegExp || (operators && !('$eq' in value))) continue;
        const path = key.split('.');
        let target = doc;
        path.slice(0, -1).forEach(part => { target = target[part] ??= {}; });
        target[path[path.length - 1]] = operators ? value.$eq : value;
    }
    return doc;
}

// Applies an operator or replacement update; $setOnInsert counts only when the upsert inserts.
function modify(doc, update, inserting) {
    if (!Object.keys(update).some(k => k.startsWith('$'))) {
        const id = doc._id;
        Object.keys(doc).forEach(k => delete doc[k]);
        Object.assign(doc, update, id === undefined ? {} : { _id: id });
        return;
    }
    const { $setOnInsert, ...operators } = update;
    if (inserting && $setOnInsert) {
        const { _id, ...fields } = $setOnInsert;
        if (_id !== undefined) doc._id = _id;
        operators.$set = { ...operators.$set, ...fields };
    }
    if (Object.keys(operators).length) applyUpdate(doc, operators);
}

function upsert(target, filter, update) {
    const doc = seed(filter);
    modify(doc, update, true);
    if (doc._id === undefined) doc._id = new ObjectId();
    target.docs.push(doc);
    return doc;
}

const commands = {
    hello: (cmd, db, id) => ({
        helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216,
        maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
        connectionId: id, minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
    }),
    ping: () => ({ ok: 1 }),
    buildInfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], ok: 1 }),
    endSessions: () => ({ ok: 1 }),
    find: (cmd, db) => {
        let docs = matching(collection(db, cmd.find).docs, cmd.filter, cmd.sort);
        docs = docs.slice(cmd.skip || 0);
        if (cmd.limit) docs = docs.slice(0, Math.abs(cmd.limit));
        return cursorReply(db, cmd.find, docs, cmd.batchSize);
    },
    getMore: (cmd) => {
        const id = String(cmd.getMore), cursor = cursors.get(id);
        if (!cursor) return { ok: 0, code: 43, codeName: 'CursorNotFound', errmsg: `cursor id ${id} not found` };
        const batch = cursor.docs.splice(0, cmd.batchSize || cursor.docs.length);
        if (!cursor.docs.length) cursors.delete(id);
        return { cursor: { nextBatch: batch, id: cursor.docs.length ? BSON.Long.fromString(id) : BSON.Long.ZERO, ns: cursor.ns }, ok: 1 };
    },
    killCursors: (cmd) => ({ cursorsKilled: cmd.cursors.filter(id => cursors.delete(String(id))), ok: 1 }),
    serverStatus: () => ({ metrics: { cursor: { open: { total: cursors.size } } }, ok: 1 }),
    count: (cmd, db) => ({ n: matching(collection(db, cmd.count).docs, cmd.query).length, ok: 1 }),
    distinct: (cmd, db) => {
        const values = new Map();
        for (const doc of matching(collection(db, cmd.distinct).docs, cmd.query)) {
            valuesAt(doc, cmd.key).filter(v => v !== null).forEach(v => values.set(keyOf(v), v));
        }
        return { values: [...values.values()], ok: 1 };
    },
    insert: (cmd, db) => {
        collection(db, cmd.insert).docs.push(...cmd.documents);
        return { n: cmd.documents.length, ok: 1 };
    },
    update: (cmd, db) => {
        const target = collection(db, cmd.update);
        let n = 0, nModified = 0;
        const upserted = [];
        cmd.updates.forEach((spec, index) => {
            let docs = matching(target.docs, spec.q);
            if (!spec.multi) docs = docs.slice(0, 1);
            docs.forEach(doc => modify(doc, spec.u, false));
            n += docs.length;
            nModified += docs.length;
            if (!docs.length && spec.upsert) {
                upserted.push({ index, _id: upsert(target, spec.q, spec.u)._id });
                n += 1;
            }
        });
        return upserted.length ? { n, nModified, upserted, ok: 1 } : { n, nModified, ok: 1 };
    },
    delete: (cmd, db) => {
        const target = collection(db, cmd.delete);
        let n = 0;
        for (const spec of cmd.deletes) {
            let docs = matching(target.docs, spec.q);
            if (spec.limit) docs = docs.slice(0, 1);
            target.docs = target.docs.filter(doc => !docs.includes(doc));
            n += docs.length;
        }
        return { n, ok: 1 };
    },
    findAndModify: (cmd, db) => {
        const target = collection(db, cmd.findAndModify);
        const doc = matching(target.docs, cmd.query, cmd.sort)[0];
        if (cmd.remove) {
            if (doc) target.docs = target.docs.filter(d => d !== doc);
            return { lastErrorObject: { n: doc ? 1 : 0 }, value: doc ?? null, ok: 1 };
        }
        if (!doc) {
            if (!cmd.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
            const created = upsert(target, cmd.query, cmd.update);
            return { lastErrorObject: { n: 1, updatedExisting: false, upserted: created._id }, value: cmd.new ? created : null, ok: 1 };
        }
        const before = BSON.deserialize(BSON.serialize(doc));
        modify(doc, cmd.update, false);
        return { lastErrorObject: { n: 1, updatedExisting: true }, value: cmd.new ? doc : before, ok: 1 };
    },
    aggregate: (cmd, db) => cursorReply(db, cmd.aggregate, aggregate(db, collection(db, cmd.aggregate).docs, cmd.pipeline), cmd.cursor?.batchSize),
    createIndexes: (cmd, db) => {
        const indexes = collection(db, cmd.createIndexes).indexes;
        const before = indexes.size;
        for (const index of cmd.indexes) {
            const existing = indexes.get(index.name);
            if (existing && JSON.stringify(existing) !== JSON.stringify(index.key)) {
                return { ok: 0, code: 86, codeName: 'IndexKeySpecsConflict', errmsg: `An existing index has the same name as the requested index: ${index.name}` };
            }
            indexes.set(index.name, index.key);
        }
        return { createdCollectionAutomatically: false, numIndexesBefore: before, numIndexesAfter: indexes.size, ok: 1 };
    },
};
commands.isMaster = commands.hello;

function run(cmd, connection) {
    const name = Object.keys(cmd)[0];
    const handler = commands[name];
    if (!handler) return { ok: 0, code: 59, codeName: 'CommandNotFound', errmsg: `no such command: '${name}'` };
    try {
        return handler(cmd, cmd.$db, connection);
    } catch (error) {
        return { ok: 0, code: 2, codeName: 'BadValue', errmsg: String(error && error.message || error) };
    }
}

function frame(responseTo, opCode, body) {
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + body.length, 0);
    header.writeInt32LE(++requests, 4);
    header.writeInt32LE(responseTo, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, body]);
}

function serialize(doc) {
    return Buffer.from(BSON.serialize(doc, { ignoreUndefined: true }));
}

function handle(message, connection) {
    const requestId = message.readInt32LE(4);
    const opCode = message.readInt32LE(12);
    if (opCode === OP_QUERY) {
        const nameEnd = message.indexOf(0, 20);
        const db = message.toString('utf8', 20, nameEnd).split('.')[0];
        const at = nameEnd + 9;
        let query = BSON.deserialize(message.subarray(at, at + message.readInt32LE(at)));
        if (query.$query) query = query.$query;
        const reply = serialize(run({ ...query, $db: db }, connection));
        const head = Buffer.alloc(20);
        head.writeInt32LE(1, 16);
        return frame(requestId, OP_REPLY, Buffer.concat([head, reply]));
    }
    if (opCode !== OP_MSG) return null;
    const flags = message.readUInt32LE(16);
    const end = message.length - (flags & 1 ? 4 : 0);
    let offset = 20;
    let body = {};
    const sequences = {};
    while (offset < end) {
        const kind = message[offset++];
        const size = message.readInt32LE(offset);
        if (kind === 0) {
            body = BSON.deserialize(message.subarray(offset, offset + size));
        } else {
            const nameEnd = message.indexOf(0, offset + 4);
            const docs = [];
            for (let at = nameEnd + 1; at < offset + size; at += message.readInt32LE(at)) {
                docs.push(BSON.deserialize(message.subarray(at, at + message.readInt32LE(at))));
            }
            sequences[message.toString('utf8', offset + 4, nameEnd)] = docs;
        }
        offset += size;
    }
    const reply = serialize(run({ ...body, ...sequences }, connection));
    if (flags & 2) return null;
    return frame(requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), reply]));
}

const server = net.createServer(socket => {
    const connection = ++connections;
    let pending = Buffer.alloc(0);
    socket.on('data', chunk => {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
            const length = pending.readInt32LE(0);
            const response = handle(pending.subarray(0, length), connection);
            pending = pending.subarray(length);
            if (response) socket.write(response);
        }
    });
    socket.on('error', () => socket.destroy());
});

server.listen(Number(process.argv[2] ?? process.env.MONGO_PORT ?? 27017), '127.0.0.1', () => {
    console.log(`listening on 127.0.0.1:${server.address().port}`);
});
