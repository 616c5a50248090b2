// The host's part: hands the label JSON to ValraFen.JSPrint.Print through edge-js.
const fs = require('fs');
const path = require('path');
const edge = require('edge-js');

const print = edge.func({
  assemblyFile: path.join(__dirname, '../src/ValraFen/bin/Debug/net48/ValraFen.dll'),
  typeName: 'ValraFen.JSPrint',
  methodName: 'Print'
});

print(fs.readFileSync(process.argv[2] || path.join(__dirname, 'label.json'), 'utf8'), (error, result) => {
  console.log(error || result);
});
